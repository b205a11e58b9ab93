using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using GarbeNia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarbeNia.Tests
{
    /// <summary>
    /// Gemeinsame Umgebung: Anwendungsdaten in einem eigenen Temp-Ordner, Ordner und Konfig wie beim Start
    /// </summary>
    internal static class TestUmgebung
    {
        /// <summary>
        /// A new name per run, so files from earlier runs never mix in.
        /// </summary>
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "GarbeNia.Tests-" + Guid.NewGuid().ToString("N"));

        public static readonly string RepoRoot;

        public static readonly bool PathInjectionOk;

        static TestUmgebung()
        {
            // vor dem ersten Zugriff auf Program (ErrorLogFile), damit nichts in den echten Anwendungsdaten landet
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Directory.CreateDirectory(AppData);
            // The result is kept rather than asserted here. An exception in a static constructor
            // would surface only as a TypeInitializationException, so Bereit asserts it in each
            // test instead.
            PathInjectionOk = ProgramVorbereiten();

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "GarbeNia.sln")))
            {
                // TrimEnd comes first because BaseDirectory ends with a separator.
                // GetDirectoryName of /a/b/ is only /a/b, so without the trim the loop would not
                // climb.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            RepoRoot = dir;
        }

        // eigene Methode: Program wird erst hier (nach dem Setzen von XDG_CONFIG_HOME) initialisiert
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ProgramVorbereiten()
        {
            // Set before PathInjection runs, as the very first access to Program.
            Program.ShowErrorLog = false;
            return Program.PathInjection();
        }

        public static void Bereit()
        {
            Assert.True(PathInjectionOk);
        }

        public static string NeuerOrdner()
        {
            string dir = Path.Combine(AppData, "tmp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Konsolenausgabe einer Aktion mitschreiben
        public static string KonsolenAusgabe(Action action)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Installs a new writer on standard output rather than the previous Console.Out.
                // AutoFlush keeps later output from being held back.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            }
            return output.ToString();
        }

        // Aktion unter einer anderen Kultur ausführen
        public static void UnterKultur(string name, Action action)
        {
            CultureInfo kultur = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                // The old culture comes back even if the action throws.
                CultureInfo.CurrentCulture = kultur;
            }
        }

        public static int FreierPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// Startet einen Stand-in aus stubs/ (net10.0, mit dotnet) und wartet auf seine Bereitschaftszeile
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly Process process;

        /// <summary>
        /// Assigned by the initializer before any constructor body runs, so derived fixtures can
        /// use Port in their own constructors.
        /// </summary>
        public int Port { get; } = TestUmgebung.FreierPort();

        public StandIn(string name, params string[] args)
        {
            TestUmgebung.Bereit();
            // gleiche Konfiguration (Debug/Release) wie die Tests
            string configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            string dll = Path.Combine(TestUmgebung.RepoRoot, "stubs", name, "bin", configuration, "net10.0", name + ".dll");
            // Arguments are joined with single spaces and not quoted, so an argument containing a
            // space would arrive as two.
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {Port} {string.Join(" ", args)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(dll)
            });
            string line = process.StandardOutput.ReadLine();
            // The first line must contain the listening message. A process that ends first gives
            // null, which becomes beendet and fails the assert.
            Assert.Contains("hört auf", line ?? "beendet");
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process already exited, and that case
            // is ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
