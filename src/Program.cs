/*
 * Fetches a shipping label PDF from a REST API and prints it, saves it, or appends it to an
 * invoice PDF. When started without --worker, Main relaunches the same executable with that flag
 * in a windowless process and exits. The worker builds its folders under the user's application
 * data, parses options, and takes a printer from a JSON config file or a database query. It then
 * posts the order data, writes the returned bytes into the data folder, passes that file to the
 * GemBox print and merge code, and deletes old files. root, rootData and Filename are shared
 * static state that later steps read, so PathInjection and the Filename assignment must run before
 * getAsync and PrintPDFGemBox. Errors the user must see go through ReportErrorAndMaybeShowWindow,
 * which appends to a shared error file and may open one error window.
 */
using GemBox.Pdf;
using Newtonsoft.Json;
using GarbeNia.Models;
using GarbeNia.Services;
using GarbeNia.Services.SQLConnection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Windows.Forms;

namespace GarbeNia
{
    /// <summary>
    /// All members are static, and the path and flag fields below carry state between Main's steps
    /// within one process run.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Named kernel mutex that serializes appends to the shared error file. The Global\ prefix
        /// puts it in the machine-wide namespace, so processes in other logon sessions contend for
        /// the same lock.
        /// </summary>
        internal const string FileMutexName = @"Global\BrasaDexErrorFileMutex";
        /// <summary>
        /// Second machine-wide named mutex, used only as a marker that an error window is already
        /// running. Whether this name already exists decides if a new window starts; nothing waits
        /// on it.
        /// </summary>
        internal const string WindowMutexName = @"Global\BrasaDexErrorWindowMutex";

        // Pfad für die persistente Fehlerdatei
        public static readonly string ErrorLogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Dortatix GmbH",
            "BrasaDexErrors.log"
        );

        /// <summary>
        /// Starts as the application data folder and is reassigned step by step in PathInjection.
        /// After that method succeeds it holds the log folder, not the per-process folder; the
        /// per-process folder is the value handed to KonfigService.RootPath.
        /// </summary>
        public static string root { get; set; }
        /// <summary>
        /// Folder where downloaded label PDFs are written and from which DeleteFiles removes old
        /// files; only PathInjection sets it.
        /// </summary>
        public static string rootData { get; set; }

        /// <summary>
        /// Label file name with a leading backslash, set in Main just before getAsync. getAsync and
        /// PrintPDFGemBox both trim the backslash and combine the name with rootData, so both must
        /// see the same value.
        /// </summary>
        public static string Filename { get; set; }


        // Globaler Schalter (wird aus Optionen.ShowErrorLog gesetzt)
        public static bool UseWMSVersion = false;
        /// <summary>
        /// Starts true. Main may overwrite it from the ShowErrorLog option, and
        /// ReportErrorAndMaybeShowWindow reads it after writing the log line to decide whether a
        /// window opens.
        /// </summary>
        public static bool ShowErrorLog = true; // Standard: anzeigen

        // Beschreibungen der API-Statuscodes
        private static readonly Dictionary<int, string> HttpStatusMessages = new Dictionary<int, string>()
        {
            { 200, "OK" },
            { 401, "Unauthorized" },
            { 404, "Insert can't be generated in a given context" },
            { 408, "Request Timeout" },
            { 422, "Missing Required Information" },
            { 429, "Too many requests" },
            { 500, "Internal server error" }
        };

        // P/Invoke MessageBox
        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int NativeMessageBox(IntPtr hWnd, string text, string caption, uint type);

        // ------------------------------------------------------------
        // Hilfsfunktion: Eintrag in Datei + optionales Popup (ein Parameter)
        // ------------------------------------------------------------
        private static void ReportErrorAndMaybeShowWindow(string singleError)
        {
            // --- Datei append (mit Mutex falls möglich) ---
            string dir = Path.GetDirectoryName(ErrorLogFile);
            // Creating the folder first lets both the FileStream and the fallback append succeed
            // on a fresh profile where the parent folder does not exist yet.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            bool lockTaken = false;
            Mutex fileMutex = null;
            try
            {
                // Opens or creates the named mutex without owning it; each call gets its own
                // handle, which the finally block disposes.
                fileMutex = new Mutex(false, FileMutexName);
                // The two-second limit keeps a stuck peer from blocking error reporting. Any
                // exception from the wait is treated as not holding the lock.
                try { lockTaken = fileMutex.WaitOne(TimeSpan.FromSeconds(2)); } catch { lockTaken = false; }

                if (lockTaken)
                {
                    // Append positions each write at the end of the file, so writers holding the
                    // mutex add lines and never overwrite each other. FileShare.Read still lets
                    // readers open the log meanwhile.
                    using (var fs = new FileStream(ErrorLogFile, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (var sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                        sw.WriteLine(singleError);
                    }
                }
                else
                {
                    // Without the lock the line is still appended as a best effort. Any I/O error
                    // is swallowed, so the file part never throws out of this method.
                    try { File.AppendAllText(ErrorLogFile, singleError + Environment.NewLine, Encoding.UTF8); } catch { }
                }
            }
            catch
            {
                // ignorieren
            }
            finally
            {
                // ReleaseMutex runs only when the wait succeeded, because releasing a mutex the
                // thread does not own throws.
                if (lockTaken) fileMutex?.ReleaseMutex();
                fileMutex?.Dispose();
            }

            // --- Fenster-Teil: ensure only one STA UI thread ---
            if (!ShowErrorLog)
                return;

            bool created = false;
            Mutex windowMutex = null;
            try
            {
                // created is true only when this call brought the named mutex into existence. If
                // any process still holds a handle to the name, created is false and no second
                // window is started.
                windowMutex = new Mutex(initiallyOwned: true, name: WindowMutexName, out created);

                if (created)
                {
                    // The form gets its own thread and message loop because the caller is a
                    // console process with no UI thread.
                    Thread uiThread = new Thread(() =>
                    {
                        Application.Run(new ErrorForm());
                    });

                    // Windows Forms needs a single-threaded apartment, and the state has to be set
                    // before Start.
                    uiThread.SetApartmentState(ApartmentState.STA);
                    // A foreground thread keeps the worker process alive until the user closes the
                    // error form, even after Main has returned.
                    uiThread.IsBackground = false;
                    uiThread.Start();
                }
                // else: ein UI-Thread ist bereits aktiv → nichts zu tun
            }
            catch
            {
            }
            finally
            {
                // **Nur** freigeben, wenn wir den Mutex NICHT erworben haben.
                if (windowMutex != null && !created)
                {
                    // Disposing here drops only this call's handle to a mutex that another call
                    // created; the creator's handle is left open.
                    try { windowMutex.Dispose(); } catch { }
                }
                // Wenn created == true: lassen wir den Mutex bewußt offen für die Lebenszeit des UI-Threads,
                // damit andere Prozesse ihn nicht nochmal starten können.
            }
        }


        /// <summary>
        /// Stellt die Routing Root bereit. User/rootPath/Prozessname/data,log,konfig
        /// </summary>
        /// <returns>Bei Fehlern gibt es false zurück.</returns>
        public static bool PathInjection()

        {
            // Every step logs and returns false instead of throwing. Main stops the worker on
            // false, so no label is requested without the folder tree.
            try
            {
                root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // GetFolderPath returns an empty string when the special folder cannot be
                // resolved, and the run stops on that.
                if (string.IsNullOrWhiteSpace(root))
                {
                    Logwrite.Error("Kann den Pfad zu den Anwendungsdaten nicht abrufen");
                    return false;
                }
                root = Path.Combine(root, "Dortatix GmbH");

                try
                {
                    // CreateDirectory does nothing for an existing folder, so repeated runs pass
                    // this step.
                    Directory.CreateDirectory(root);
                }
                catch (Exception ex)
                {
                    Logwrite.Error($"Fehler beim Erstellen des Verzeichnisses {root}: {ex.Message}");
                    return false;
                }

                // The subfolder is named after the running process, so copies of the executable
                // under different names get separate config, data and log folders.
                var folderName = Process.GetCurrentProcess().ProcessName; // Prozessname
                // A process name containing a character that is invalid in file names would give
                // an unusable folder, so the run stops here.
                if (folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    Logwrite.Error("Der Prozessname enthält ungültige Zeichen für einen Pfad");
                    return false;
                }
                // root now names the per-process folder. This is the value passed to
                // KonfigService, before the folder itself is created.
                root = Path.Combine(root, folderName);

                //root-path-file injizieren in KonfigService für den späteren Zugriff
                KonfigService.RootPath = root;



                try
                {
                    Directory.CreateDirectory(root);
                }
                catch (Exception ex)
                {
                    Logwrite.Error($"Fehler beim Erstellen des Verzeichnisses {root}: {ex.Message}");
                    return false;
                }

                //Hier wird die konfig geprüft, bzw. eine leere im root gespeichert
                try
                {
                    var configFile = Path.Combine(root, "GarbeNia.konfig.json");
                    // A default config is written only when none exists, so a printer set later by
                    // editing the file is never overwritten. The default names the built-in PDF
                    // printer.
                    if (!File.Exists(configFile))
                    {
                        var printerObj = new SelectedPrinter<string>("Microsoft Print to PDF");
                        // Indented JSON keeps the file readable for hand editing; the exact shape
                        // comes from how SelectedPrinter serializes.
                        string newJson = JsonConvert.SerializeObject(printerObj, Formatting.Indented);
                        File.WriteAllText(configFile, newJson);
                    }
                }
                catch (Exception ex)
                {
                    Logwrite.Error($"Fehler beim Erstellen des Konfigfile {root}: {ex.Message}");
                    return false;
                }

                //data
                rootData = Path.Combine(root, "data");
                try
                {
                    Directory.CreateDirectory(rootData);
                }
                catch (Exception ex)
                {
                    Logwrite.Error($"Fehler beim Erstellen des Verzeichnisses {rootData}: {ex.Message}");
                    return false;
                }

                //log
                root = Path.Combine(root, "log");
                try
                {
                    // From here on, root points at the log folder and no longer holds the
                    // per-process folder.
                    Directory.CreateDirectory(root);
                }
                catch (Exception ex)
                {
                    Logwrite.Error($"Fehler beim Erstellen des Verzeichnisses {root}: {ex.Message}");
                    return false;
                }

                //log verzeichnis fertig: Logger setzen
                Logwrite.Pfad = root;
                // The logger's folder is assigned only after the log folder exists. The Logwrite
                // calls earlier in this method run before this assignment.
                Logwrite.LogTrace = true;

                return true;

            }
            catch (Exception ex)
            {
                // Catches anything the inner handlers do not cover, such as a failure reading the
                // current process.
                Logwrite.Error($"Unerwarteter Fehler in PathInjection: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Setzt ein leeres Argument oder eines mit Leerzeichen in Anführungszeichen (Backslashes am Ende verdoppelt).
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private static string QuoteIfNeeded(string arg)
        {
            // Only empty arguments or ones containing a space are wrapped in quotes. Trailing
            // backslashes are doubled first so they do not escape the closing quote: C:\Out Dir\
            // becomes "C:\Out Dir\\", and an empty argument becomes "".
            return arg.Length == 0 || arg.Contains(' ') ? $"\"{Regex.Replace(arg, @"\\+$", "$0$0")}\"" : arg;
        }

        /// <summary>
        /// Runs twice per invocation: first as the launcher, which restarts the executable and
        /// exits, then as the worker whose arguments contain --worker.
        /// </summary>
        static void Main(string[] args)
        {
            // 1) Wenn der Parameter --worker FEHLT: normalen Prozess → starte uns als Worker und beende sofort.
            if (!args.Any(a => a.Equals("--worker", StringComparison.OrdinalIgnoreCase)))
            {
                // Hole den Pfad zur aktuellen EXE
                string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;

                // Übergib alle bisherigen args (aufgelistet mit Maskierung bei Leerzeichen), hänge "--worker" an
                string allArgs = string.Join(" ", args.Select(a => QuoteIfNeeded(a))) + " --worker";

                // UseShellExecute must be false for CreateNoWindow to apply. Output is not
                // redirected, so the launcher neither reads from nor waits for the worker.
                var psi = new ProcessStartInfo()
                {
                    FileName = exePath,
                    Arguments = allArgs,
                    UseShellExecute = false,
                    CreateNoWindow = true,     // Worker-Prozess nicht im Konsolen-Fenster
                    RedirectStandardOutput = false,
                    RedirectStandardError = false
                };

                try
                {
                    // The launcher does not wait for the worker, so its own exit says nothing
                    // about whether a label was produced.
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    Logwrite.Error($"Konnte Worker-Prozess nicht starten: {ex}");
                    Console.WriteLine("Fehler beim Starten des Worker-Prozesses. Siehe Log.");
                }

                return; // WICHTIG: Hauptprozess endet hier.
            }

            // 2) Now we know: wir sind der Worker-Prozess → Code ausführen
            if (!PathInjection())
            {
                Logwrite.Error("Unerwarteter Fehler in PathInjection. Es wird kein Etikett erstellt");
                return;
            }

            // Zeichenkonvertierung erzwingen
            Console.OutputEncoding = Encoding.UTF8;
            // UTF-8 on both streams is set before any option values are echoed, so non-ASCII names
            // and addresses print as sent.
            Console.InputEncoding = Encoding.UTF8;

            // options stays null if Parse throws, and the null check further down turns that into
            // an exit.
            Options? options = null;

            try
            {
                // Entferne --worker aus den args vor dem Parsen
                var cleanedArgs = args.Where(a => !a.Equals("--worker", StringComparison.OrdinalIgnoreCase)).ToArray();

                // Arguments are echoed and logged with secrets masked before parsing, so a parse
                // failure still leaves the raw input in the debug log.
                LogDebuggingInfo(cleanedArgs);

                // A parse error lands in the catch below. That catch shows help but falls through
                // with options still null.
                options = CommandLineManager.Parse<Options>(cleanedArgs);

                if (options.Help)
                {
                    CommandLineManager.DisplayHelp<Options>();
                    return;
                }

                Console.WriteLine("Optionen erfolgreich geparst:");
                // The key itself is never printed, only *** when one is present.
                Console.WriteLine("ApiKey: " + (string.IsNullOrEmpty(options.ApiKey) ? "" : "***"));
                Console.WriteLine("PostCode: " + options.PostCode);
                Console.WriteLine("Country: " + options.Country);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fehler: " + ex.Message);
                Logwrite.Error("Fehler: " + ex.Message);
                Logwrite.Error("Stacktrace: " + ex.StackTrace);
                CommandLineManager.DisplayHelp<Options>();
            }

            //eine Errorlog anzeigen Logik
            if (options == null)
            {
                Console.WriteLine("Optionen konnten nicht initialisiert werden.");
                Logwrite.Error("Optionen konnten nicht initialisiert werden.");
                // Each early exit in the worker pauses eight seconds before returning.
                Thread.Sleep(8000);
                return;
            }

            // A missing option selects the file-based printer lookup.
            if (options.UseWmsVersion == null)
            {
                UseWMSVersion = false;
            }
            else if (!bool.TryParse(options.UseWmsVersion, out UseWMSVersion))
            {
                // Reached for values bool.TryParse rejects, such as "1" or "yes". It accepts only
                // true or false in any letter case, with surrounding spaces allowed.
                Console.WriteLine("Fehlerhafte Konfiguration WMSVersion-Nutzen konnte nicht ermittelt werden.");
                Logwrite.Error("Fehlerhafte Konfiguration WMSVersion-Nutzen konnte nicht ermittelt werden.");
                Thread.Sleep(8000);
                return;
            }

            // Show error log standard switch per argument
            if (options.ShowErrorLog != null)
            {
                // Exact lowercase strings are matched first; other spellings such as "False" fall
                // through to bool.TryParse.
                if (options.ShowErrorLog == "false")
                {
                    ShowErrorLog = false;
                }
                else if (options.ShowErrorLog == "true")
                {
                    ShowErrorLog = true;
                }
                else if (!bool.TryParse(options.ShowErrorLog, out ShowErrorLog))
                {
                    // TryParse sets the field to false when it fails, so it is reset to true here.
                    // An unreadable value like "nein" therefore keeps the window enabled.
                    ShowErrorLog = true; // Standard, wenn nicht setzbar
                    Console.WriteLine("Fehlerhafte Konfiguration ShowErrorLog konnte nicht ermittelt werden. Nutze Standard: true");
                    Logwrite.Error("Fehlerhafte Konfiguration ShowErrorLog konnte nicht ermittelt werden. Nutze Standard: true");
                }
            }

            //Logwrite hat jetzt ein Verzeichnis und das root-Konfigfile
            var printer = "";

            if (!UseWMSVersion)
            {
                //Drucker aus der Datei holen
                var konfigService = new KonfigService();
                // Both a failed read and an empty printer name end the run before any API call.
                var readSuccess = konfigService.ReadConfig(out printer);
                if (string.IsNullOrEmpty(printer) || !readSuccess)
                {
                    Console.WriteLine("Konfigfile konnte nicht geladen werden.");
                    Logwrite.Error("Konfigfile konnte nicht geladen werden.");
                    Thread.Sleep(8000);
                    return;
                }
            }
            else
            {
                //DBseitige Druckerauswahl der Workstation
                printer = GetPrinterFromWMS(options);
            }

            //hardcoded limitation für eine bestimmte Maschine
            if (Environment.MachineName == "DESKTOP-EXAMPLE01")
            {
                // On this one machine name, any configured or database printer is replaced by the
                // PDF printer.
                printer = "Microsoft Print to PDF";
            }

            //if printer is empty
            if (string.IsNullOrEmpty(printer))
            {
                // Both printer sources end here when empty, so a database lookup that returns
                // nothing also stops the run before the API call.
                Console.WriteLine("Keinen Drucker gefunden. Vorgang wird abgebrochen");
                Logwrite.Error("Keinen Drucker gefunden. Vorgang wird abgebrochen");
                if(options != null)
                {
                    // Records the inputs the database lookup used, to trace why no printer came
                    // back.
                    Logwrite.Debug($"UseWMSVersion: {options.UseWmsVersion}");
                    Logwrite.Debug($"Servername: {options.JtlServer}");
                    Logwrite.Debug($"Workstation: {options.JtlWorkstationName}");
                    Logwrite.Debug($"UserID: {options.JtlUserId}");
                }
                Thread.Sleep(8000);
                return;
            }

            Console.WriteLine("Drucker: " + printer);
            Console.WriteLine("Land: " + options.Country);

            // Request body for the label API. Only the fields set here and below are filled from
            // options.
            BrasaDexInfo info = new()
            {
                custGender = options.Gender,
                custAddrZip = options.PostCode,
                custAddrCountry = options.Country
            };

            // Only the exact lowercase strings set custB2B. Any other value, including "True" or a
            // missing option, leaves the field at its default.
            if (options.CustB2B == "false")
            {
                info.custB2B = false;
            }
            if (options.CustB2B == "true")
            {
                info.custB2B = true;
            }

            info.custName = options.CustName;

            if (info == null)
            {
                Console.WriteLine("BrasaDexInfo konnte nicht initialisiert werden.");
                Logwrite.Error("BrasaDexInfo konnte nicht initialisiert werden.");
                return;
            }

            if (!string.IsNullOrEmpty(options.Products))
            {
                // Semicolon list, so "A1;B2" gives two entries. Empty segments are kept: "A1;"
                // gives "A1" and "".
                info.products = options.Products.Split(';');
            }

            //Label file creation
            Filename = @"\" + DateTime.Now.Ticks.ToString() + ".pdf";

            // The label name above comes from DateTime.Now.Ticks. Its leading backslash is trimmed
            // by every reader before Path.Combine, because a rooted second argument would make
            // Path.Combine discard rootData.
            try
            {
                Console.WriteLine("Label wird generiert.");

                var t = getAsync(info, options);
                // The && short-circuits, so t.Result is read only after the wait confirms the task
                // completed without fault or cancellation; it can then neither block nor throw.
                // When the API rejects a request, getAsync has already reported a detailed line,
                // so this path adds a second, summary line.
                var done = WaitforResponseBody(t) && t.Result;

                if (!done)
                {
                    string guiError = $"Für {options.PostCode} {options.Country} konnte kein Label erstellt werden.";
                    Console.WriteLine("getAsync war nicht erfolgreich.");
                    Logwrite.Error("getAsync war nicht erfolgreich.");
                    ReportErrorAndMaybeShowWindow(guiError);
                    return;
                }

                Console.WriteLine("Label wird gedruckt.");

                //Druck und pdf-in-Rechnung
                try
                {
                    // Takes the printer name, the data folder and the label name set above.
                    PrintPDFGemBox(printer, rootData, Filename, options);
                }
                catch (Exception ex)
                {
                    // Print, save and merge failures all arrive here, because PrintPDFGemBox
                    // rethrows.
                    Console.WriteLine("Fehler beim Drucken.");
                    string guiError = $"Für {options.PostCode} {options.Country} konnte das Label nicht gedruckt werden.";
                    Logwrite.Error("Fehler beim Drucken: " + ex);
                    ReportErrorAndMaybeShowWindow(guiError);
                    return;
                }

                //veraltete Dateien löschen
                if (!DeleteFiles(rootData, 2, options))
                {
                    // Cleanup runs once PrintPDFGemBox returns and removes files in the data
                    // folder that are at least two days old, including earlier labels. A cleanup
                    // failure is logged but does not count as a failed run.
                    Console.WriteLine("Datei konnte nicht gelöscht werden.");
                    Logwrite.Error("Datei konnte nicht gelöscht werden.");
                }
                else
                {
                    Console.WriteLine("Vorgang abgeschlossen.");
                }
            }
            catch (Exception ex)
            {
                // Handles exceptions the inner handlers do not catch. Only ex.Message reaches the
                // user, while the full exception goes to the log.
                string guiError = $"Für {options.PostCode} {options.Country} ist ein unerwarteter Fehler aufgetreten: {ex.Message}";
                Logwrite.Error(ex);
                ReportErrorAndMaybeShowWindow(guiError);
            }
        }

        /// <summary>
        /// Logt Args anzeige
        /// </summary>
        /// <param name="args"></param>
        private static void LogDebuggingInfo(string[] args)
        {
            // Masking matches only the --Name=value form, case-insensitively: --apikey=abc123
            // becomes --apikey=***.
            foreach (string argument in args)
            {
                //Zugangsdaten (API-Schlüssel, Datenbankpasswort) nicht im Klartext anzeigen oder loggen
                string arg = Regex.Replace(argument, @"^(--(ApiKey|JtlDatabasePass)=).+$", "$1***", RegexOptions.IgnoreCase);

                // Anzeige im Console-Prompt
                Console.WriteLine(arg);

                //content
                Logwrite.Debug($"Argument: {arg}");

                //hexadecimal codes
                byte[] bytes = Encoding.UTF8.GetBytes(arg);
                // Hex dump of the masked argument's UTF-8 bytes; é, for example, logs as C3-A9.
                // This shows encoding differences that look identical as text.
                Logwrite.Debug($"Argument (Bytes): {BitConverter.ToString(bytes)}"); // Hexadezimale Darstellung
            }

            //für den Output
            Logwrite.Debug($"OS: {Environment.OSVersion}");
            // The user and domain lines identify whose application data folder this run used for
            // config, data and logs.
            Logwrite.Debug($"User: {Environment.UserName}");
            Logwrite.Debug($"64-Bit-OS: {Environment.Is64BitOperatingSystem}");
            Logwrite.Debug($"Machine Name: {Environment.MachineName}");
            Logwrite.Debug($"Current Directory: {Environment.CurrentDirectory}");
            Logwrite.Debug($"Zeichencodierung: {Console.OutputEncoding.WebName}");
            Logwrite.Debug($"Domainname: {Environment.UserDomainName}");
        }

        /// <summary>
        /// Ruft das BrasaDex-Rest-API auf und lädt das Label in root+data 
        /// </summary>
        /// <param name="brasaDexInfo"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static async Task<bool> getAsync(BrasaDexInfo brasaDexInfo, Options options)
        {
            // The outer catch turns unexpected exceptions into InvalidOptionValueException, which
            // faults the returned task. WaitforResponseBody then logs its message and reports
            // failure.
            try
            {
                // One client and one request per run. An environment variable can override the
                // endpoint; otherwise the built-in default is used.
                using (HttpClient httpClient = new HttpClient())
                //Erstelle HttpRequestMessage und POST Request
                using (HttpRequestMessage request = new(HttpMethod.Post, requestUri: Environment.GetEnvironmentVariable("BRASADEX_API_URL") ?? @"https://api.brasadex.com/v1/getLabel"))
                {
                    //API-Key initialisieren
                    if (string.IsNullOrEmpty(options.ApiKey))
                    {
                        // No request is sent without a key.
                        Logwrite.Error("API-Schlüssel ist leer oder nicht vorhanden.");
                        return false;
                    }

                    // TryAddWithoutValidation skips header format checks, so the key is sent
                    // exactly as given.
                    request.Headers.TryAddWithoutValidation(name: "x-api-key", options.ApiKey);

                    //Erstelle BrasaDexInfo Request-Objekt für API-Aufruf
                    string json;
                    try
                    {
                        // Formatting.Indented separates lines with the platform newline, CRLF on
                        // Windows, and these become LF: "{\r\n  \"a\": 1\r\n}" turns into "{\n
                        // \"a\": 1\n}".
                        json = JsonConvert.SerializeObject(brasaDexInfo, Formatting.Indented);

                        //Manche WAWIs setzen NewLine als \r\n. Das wird von der API nicht akzeptiert
                        json = json.Replace("\r\n", "\n");
                    }
                    catch (Exception ex)
                    {
                        Logwrite.Error($"Fehler beim Serialisieren der JSON-Anfrage: {ex}");
                        return false;
                    }


                    request.Content = new StringContent(json);
                    // Replacing the content type drops StringContent's default text/plain with a
                    // charset. The body stays UTF-8 encoded.
                    request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");



                    //Hole Response
                    HttpResponseMessage response;
                    try
                    {
                        // Transport errors return false. HttpClient's default timeout of 100
                        // seconds ends a hung call well before Main's three-minute wait gives up.
                        response = await httpClient.SendAsync(request);
                    }
                    catch (Exception ex)
                    {
                        Logwrite.Error($"Fehler bei der HTTP-Anfrage: {ex}");
                        return false;
                    }

                    // Wenn Statuscode erfolgreich ist, lies das Byte-Array:
                    if (response.IsSuccessStatusCode)
                    {
                        byte[] labelBytes;
                        try
                        {
                            // The whole label body is read into memory before anything is written.
                            labelBytes = await response.Content.ReadAsByteArrayAsync();
                        }
                        catch (Exception ex)
                        {
                            Logwrite.Error($"Fehler beim Lesen der HTTP-Antwort: {ex}");
                            return false;
                        }

                        // TrimStart is required: Path.Combine would discard rootData if the name
                        // kept its leading backslash and counted as rooted.
                        string fullPath = Path.Combine(rootData, Filename.TrimStart('\\'));
                        string directoryPath = Path.GetDirectoryName(fullPath);

                        //Existiert Pfad und verfügen wir über Schreibrechte?
                        if (!Directory.Exists(directoryPath) || !new DirectoryInfo(directoryPath).Attributes.HasFlag(FileAttributes.Directory))
                        {
                            // Only existence and the directory attribute are checked here; whether
                            // writing is allowed shows only when the write below runs.
                            Logwrite.Error($"Das Verzeichnis für die Dateispeicherung existiert nicht oder ist nicht beschreibbar: {directoryPath}");
                            return false;
                        }

                        // Versuch die Datei zu speichern
                        try
                        {
                            // FileMode.Create truncates any file of the same name. The handle is
                            // closed before the method returns, so the print step opens a complete
                            // file.
                            using (var fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                            {
                                await fs.WriteAsync(labelBytes, 0, labelBytes.Length);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logwrite.Error("Dateispeicherung fehlgeschlagen: " + fullPath);
                            Logwrite.Error(ex);
                            return false;
                        }

                        return true;
                    }
                    else
                    {
                        // A non-success response logs the postal code, the status and the raw
                        // body.
                        Logwrite.Error($"PD Response Postleitzahl: { options.PostCode }");
                        Logwrite.Error($"Response Status Code: {response.StatusCode}");
                        Logwrite.Error("Response Content: " + await response.Content.ReadAsStringAsync());

                        // Internationale API-Fehlercodes und Texte
                        int statusCode = (int)response.StatusCode;

                        // Mapping von Status-Code zu Beschreibung falls vorhanden (in Englisch laut API-Doku)
                        if (!HttpStatusMessages.TryGetValue(statusCode, out string statusMessage))
                        {
                            // Codes not in the table use the server's reason phrase; a 403, for
                            // example, shows whatever text the server sent.
                            statusMessage = response.ReasonPhrase; // Fallback
                        }

                        // Datumformat Jahr-Monat-Tag Stunde:Min:Sek
                        string currentDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        // The user-facing line holds a timestamp, postal code, country, numeric
                        // code and text. A 422 yields "422 Missing Required Information".
                        ReportErrorAndMaybeShowWindow($"{currentDateTime}: Plz: {options.PostCode} im Land: {options.Country} Fehler: {statusCode} {statusMessage}");

                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logwrite.Error($"HTTPClient: Postleitzahl: {options.PostCode}");
                Logwrite.Error(ex);
                // The new exception keeps only the original message; the full exception was logged
                // just above.
                throw new InvalidOptionValueException(ex.Message, false);
            }
        }

        /// <summary>
        /// Wartefunktion
        /// </summary>
        /// <param name="VerifyTask"></param>
        /// <returns>Gibt Fehler und Rückgabewert als bool wieder</returns>
        public static bool WaitforResponseBody(Task VerifyTask)
        {
            // Polls every 100 ms for up to three minutes instead of blocking. On timeout no
            // cancellation is requested; the task is simply no longer waited for.
            try
            {
                var timeout = TimeSpan.FromMinutes(3);
                var start = DateTime.Now;

                while (!VerifyTask.IsCompleted)
                {
                    Thread.Sleep(100);
                    if (DateTime.Now - start > timeout)
                    {
                        Logwrite.Error("Timeout erreicht. Die Task wurde abgebrochen.");
                        return false;
                    }
                }

                if (VerifyTask.IsFaulted)
                {
                    // Task.Exception is an AggregateException, so the first inner exception
                    // carries the real cause. For getAsync that is its
                    // InvalidOptionValueException.
                    var ex = VerifyTask.Exception.InnerException;
                    Logwrite.Error("Task hat einen Fehler: " + ex.Message);
                    return false;
                }
                else if (VerifyTask.IsCanceled)
                {
                    Logwrite.Error("Task wurde abgebrochen");
                    return false;
                }
                // true means the task ran to completion. Reading its result is left to the caller.
                return true;

            }
            catch (Exception ex)
            {
                Logwrite.Error("Es ist ein Fehler aufgetreten bei der Task-Wartezeit: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Druckmethode. Erstellt über die Doku, dann Gemdoc für den Druck
        /// </summary>
        /// <param name="printerName"></param>
        /// <param name="path"></param>
        /// <param name="pdfFile"></param>
        /// <param name="options"></param>
        public static void PrintPDFGemBox(string printerName, string path, string pdfFile, Options options)
        {
            // The outer catch logs the postal code and rethrows, so Main's print handler reports
            // the failure to the user.
            try
            {
                //wasserzeichen free
                GemBox.Pdf.ComponentInfo.SetLicense("FREE-LIMITED-KEY");

                //dateiname
                string filePath = Path.Combine(path, pdfFile.TrimStart('\\'));

                //warten wegen Latenz API
                if (!WaitForFileCreation(filePath, 50000))
                {
                    // Main calls this only after getAsync wrote the file, so the wait normally
                    // ends at its first check. If the file is missing, the method returns without
                    // printing and without throwing, and Main goes on to cleanup.
                    return;
                }

                //labeldocument
                using (PdfDocument labelDocument = PdfDocument.Load(filePath))
                {
                    // Three cases. Without ToPDF and invoice path, the label is printed. ToPDF
                    // without an invoice saves a copy. Any invoice path skips both here and is
                    // handled after this document is disposed.
                    try
                    {
                        //if we do not have any call back do print
                        if (string.IsNullOrEmpty(options.ToPDF) && string.IsNullOrEmpty(options.InvoicePathName))
                        {
                            labelDocument.Print(printerName);
                        }
                        else if(!string.IsNullOrEmpty(options.ToPDF) && string.IsNullOrEmpty(options.InvoicePathName))
                        {
                            //das label kann nicht gespeichert werden wenn wir Rechnung auf Labelpfad verbinden.
                            //upline muss hier den Verbinder spielen

                            //directory
                            var directory = Path.GetDirectoryName(options.ToPDF);
                            // Path.GetDirectoryName of a bare file name returns an empty string,
                            // which fails this check, so ToPDF must include a folder.
                            if (!Directory.Exists(directory) || !new DirectoryInfo(directory).Attributes.HasFlag(FileAttributes.Directory))
                            {
                                Logwrite.Error($"Ausgabeverzeichnis existiert nicht oder ist nicht beschreibbar: {directory}");
                                throw new DirectoryNotFoundException($"Ausgabeverzeichnis existiert nicht: {directory}");
                            }

                            //speichern
                            labelDocument.Save(options.ToPDF);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logwrite.Error($"Fehler beim Drucken auf {printerName}: {ex}");
                        throw;
                    }
                }

                // The merge runs after the using block has released the label file, and it writes
                // to ToPDF, so an invoice merge also needs ToPDF set.
                if (!string.IsNullOrEmpty(options.InvoicePathName))
                {
                    //rechnungsdocument markieren downstream
                    MergeLabelToInvoice(options.InvoicePathName, filePath, options.ToPDF);
                }
            }
            catch (Exception ex)
            {
                Logwrite.Error($"Postleitzahl: {options.PostCode}");
                Logwrite.Error($"Allgemeiner Fehler: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Methode zum Warten auf das Erstellen der PDF-Datei
        /// </summary>
        /// <param name="pdfFilePath"></param>
        /// <param name="timeout"></param>
        public static bool WaitForFileCreation(string pdfFilePath, int timeout)
        {
            // Startzeit speichern
            TimeSpan tooLongInMilliseconds = TimeSpan.FromMilliseconds(timeout);
            // Stopwatch measures monotonic elapsed time, so system clock changes cannot stretch or
            // cut the wait.
            Stopwatch stopwatch = Stopwatch.StartNew();
            // A timeout of 50000 ms allows about 500 checks 100 ms apart. A file that already
            // exists returns true at the first check without sleeping.
            while (stopwatch.Elapsed < tooLongInMilliseconds)
            {
                if (File.Exists(pdfFilePath))
                {
                    return true;
                }
                // Warten für 100ms
                Thread.Sleep(100);
            }

            Logwrite.Error($"PDF-Datei existiert nicht nach dem Warten: {pdfFilePath}");
            return false;
        }

        /// <summary>
        /// Zwei Dateien werden aneinandergereiht, aufgrund Rechnungsmarkierung gedruckt oder
        /// downstream physisch zusammengetragen
        /// </summary>
        /// <param name="invoiceFilePath"></param>
        /// <param name="labelFilePath"></param>
        /// <param name="mergedFilePath"></param>
        public static void MergeLabelToInvoice(string invoiceFilePath, string labelFilePath, string mergedFilePath)
        {
            // A missing invoice or a bad output folder throws. A missing label, too little disk
            // space or a document without pages returns quietly, which the caller cannot tell
            // apart from success.
            try
            {
                if (!File.Exists(invoiceFilePath))
                {
                    Logwrite.Error($"Rechnungsdatei existiert nicht: {invoiceFilePath}");
                    throw new FileNotFoundException($"Rechnungsdatei existiert nicht: {invoiceFilePath}");
                }

                if (!File.Exists(labelFilePath))
                {
                    Logwrite.Error($"BrasaDexLabel existiert nicht: {labelFilePath}");
                    return;
                }

                // directory exists?  Have we write permissions?
                var directory = Path.GetDirectoryName(mergedFilePath);
                if (!Directory.Exists(directory) || !new DirectoryInfo(directory).Attributes.HasFlag(FileAttributes.Directory))
                {
                    Logwrite.Error($"Ausgabeverzeichnis existiert nicht oder ist nicht beschreibbar: {directory}");
                    throw new DirectoryNotFoundException($"Ausgabeverzeichnis existiert nicht: {directory}");
                }

                //Free Space?
                DriveInfo drive = new DriveInfo(directory);
                // Free space is compared with the two input sizes combined: a 300 KB invoice and a
                // 50 KB label need 350 KB free. The merged file's real size can differ.
                if (drive.AvailableFreeSpace < new FileInfo(invoiceFilePath).Length + new FileInfo(labelFilePath).Length)
                {
                    Logwrite.Error($"Nicht genug Speicherplatz für die Ausgabedatei: {mergedFilePath}");
                    return;
                }

                using (PdfDocument invoiceDocument = PdfDocument.Load(invoiceFilePath))
                {
                    if (invoiceDocument.Pages.Count == 0)
                    {
                        Logwrite.Error($"Rechnungsdatei hat keine Seiten: {invoiceFilePath}");
                        return;
                    }

                    using (PdfDocument labelDocument = PdfDocument.Load(labelFilePath))
                    {
                        if (labelDocument.Pages.Count == 0)
                        {
                            Logwrite.Error($"Etikettdatei hat keine Seiten: {labelFilePath}");
                            return;
                        }
                        // Invoice pages come first, then label pages, cloned into a new document
                        // so each source can be disposed on its own.
                        using (PdfDocument mergedDocument = new PdfDocument())
                        {
                            foreach (var page in invoiceDocument.Pages)
                            {
                                mergedDocument.Pages.AddClone(page);
                            }

                            foreach (var page in labelDocument.Pages)
                            {
                                mergedDocument.Pages.AddClone(page);
                            }

                            // Writes mergedFilePath, which is ToPDF when called from
                            // PrintPDFGemBox.
                            mergedDocument.Save(mergedFilePath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logwrite.Error($"Fehler beim Zusammenführen von PDFs. Rechnung: {invoiceFilePath}, Etikett: {labelFilePath}, Zusammengeführt: {mergedFilePath}");
                Logwrite.Error(ex);
                // Rethrown to PrintPDFGemBox, whose catch logs again and rethrows to Main.
                throw;
            }
        }

        /// <summary>
        /// Löscht anhang von Datum veraltete dateien aus root
        /// </summary>
        /// <param name="sDirectory"></param>
        /// <param name="iTage"></param>
        public static bool DeleteFiles(string sDirectory, int iTage, Options options)
        {
            //Ist das Ziel-Directory, das die Löschkanditaten enthält, korrekt
            try
            {
                DirectoryInfo di = new DirectoryInfo(sDirectory);
                if (Directory.Exists(sDirectory))
                {
                    //Ich hol mir mal alle Dateien aus dem Verzeichnis
                    FileInfo[] files = di.GetFiles("*");
                    // GetFiles("*") lists only top-level files; subfolders and their contents are
                    // left alone.
                    foreach (FileInfo file in files)
                    {
                        //Datum der letzten Änderung für die Datei holen
                        DateTime myDate = file.LastWriteTime;

                        //Wenn die Datei mindestens iTage alt ist, dann löschen wir sie:
                        if ((DateTime.Now - myDate).TotalDays >= iTage)
                        {
                            // With iTage 2, a file last written 49 hours ago (2.04 days) is
                            // deleted, and one from 47 hours ago (1.96 days) is kept. The label
                            // written in this run is 0 days old and stays.
                            file.Delete();
                        }
                    }
                    return true;
                }
                else
                {
                    //DIREKTORY EXISTIERT NICHT!
                    Logwrite.Error("Fehler in DeleteFiles: Das übergebene Directory (" + sDirectory + ") existiert nicht!");
                    return false;
                }
            }
            catch (Exception ex)
            {

                // An exception stops the loop and leaves the remaining files. options is used only
                // for this log line.
                Logwrite.Error($"Postleitzahl: {options.PostCode}");
                Logwrite.Error("Fehler in DeleteFiles: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Prüft, ob der Drucker im System installiert ist
        /// </summary>
        /// <param name="printerName"></param>
        /// <returns></returns>
        private static bool IsPrinterInstalled(string printerName)
        {
            // Drucker-Liste des Betriebsystems holen
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * from Win32_Printer");

            // Alle gefundenen Drucker durchgehen
            foreach (ManagementBaseObject printer in searcher.Get())
            {
                // Wenn der Druckername übereinstimmt
                if (printer["Name"].ToString().Equals(printerName, StringComparison.OrdinalIgnoreCase))
                {
                    // Matching is case-insensitive against the Name property of each Win32_Printer
                    // instance returned by WMI.
                    return true;
                }
            }
            // Also reached when WMI lists no printers at all.
            return false;
        }

        /// <summary>
        /// Aus der Datenbank sauber holen
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        public static string GetPrinterFromWMS(Options options)
        {
            // Every failure returns an empty string, which Main treats as no printer found.
            try
            {
                //Ziel: WorkstationID,UserID

                Services.ProfileService.Profile profile = new Services.ProfileService.Profile
                {
                    Name = "BrasaDex",
                    Server = options.JtlServer,
                    Database = options.JtlDatabase,
                    User = options.JtlDatabaseUser,
                    Password = options.JtlDatabasePass,
                };

                // On an incomplete profile no connection is attempted.
                if(!profile.IsComplete())
                {
                    Console.WriteLine("Es fehlen Parameter zur Datenbank, prüfen Sie den Workflow");
                    Logwrite.Error("Es fehlen Parameter zur Datenbank, prüfen Sie den Workflow");
                    return string.Empty;
                }

                //DB öffnen
                string printerFromWMS = string.Empty;

                if (profile != null)
                {
                    //Our ProfileService's SqlDatabase property doesn't get updated when we're retrieving a profile,
                    // so we are updating that property retrospectively.
                    profile.Database = options.JtlDatabase;

                    SQLClient sqlClient = new();
                    DataTable printerTable = new();
                    int userId;
                    // The user id must parse as an integer: "17" passes, while "17a" or an empty
                    // value end the lookup.
                    if (!int.TryParse(options.JtlUserId, out userId))
                    {
                        Console.WriteLine("UserId ist fehlerhaft");
                        Logwrite.Error("UserId ist fehlerhaft");
                        return string.Empty;
                    }

                    // If Initialize fails, the result stays empty and nothing further is logged
                    // here.
                    if (sqlClient.Initialize(profile))
                    {
                        // A failed query is logged but does not return. The row check below still
                        // runs on whatever the table holds.
                        if (!sqlClient.FillDataTable(ref printerTable, SQLCommand.GetPrinter(options.JtlWorkstationName, userId)))
                        {
                            Console.WriteLine("Fehler GetPrinter");
                            Logwrite.Error("Fehler GetPrinter");
                        }

                        if (printerTable != null && printerTable.Rows.Count > 0)
                        {
                            // Only the first column of the first row is used; extra rows are
                            // ignored. A DBNull value gives an empty string, which Main treats as
                            // no printer.
                            printerFromWMS = printerTable.Rows[0][0].ToString();
                        }
                    }
                }
                return printerFromWMS;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fehler GetPrinterFromWMS: " + ex.Message);
                Logwrite.Error("Fehler GetPrinterFromWMS: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Eine zweite, etwas manuellere Prüfung dieser Komponente
        /// </summary>
        /// <param name="candidate"></param>
        /// <returns></returns>
        private static bool IsGermanZipcode(string candidate)
        {
            //Prüfen, ob 5 Zeichen, ob reine Ziffern
            var pattern = @"^\d{5}$";
            // \d in .NET matches any Unicode decimal digit, not only 0-9, unless
            // RegexOptions.ECMAScript is set.
            var regex = new Regex(pattern);
            // The value is trimmed first, so " 01067 " matches while "1234" and "010671" do not.
            return regex.IsMatch(candidate.Trim());
        }
    }
}
