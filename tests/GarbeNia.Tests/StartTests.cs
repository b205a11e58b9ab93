/*
 * Checks GarbeNia's start-up pieces against the shared test environment. These are command-line
 * parsing and help output, the config file written at first start and read back as the printer,
 * the daily log and its fallback list, and the error form. Tests that point KonfigService.RootPath
 * or Logwrite.Pfad elsewhere restore the old value in finally, because these statics are shared
 * with every other test in the run.
 */
using System;
using System.IO;
using GarbeNia.Models;
using GarbeNia.Services;
using Xunit;

namespace GarbeNia.Tests
{
    public class StartTests
    {
        public StartTests()
        {
            TestUmgebung.Bereit();
        }

        [Fact]
        public void Parse_SetztWerteUndBoolSchalter_UndZeigtHilfe()
        {
            // Names match regardless of case, so --postcode fills PostCode. The value is
            // everything after the first '=', so A;B=C stays whole, and a bare --help sets the
            // bool switch to true.
            Options options = CommandLineManager.Parse<Options>(new[] { "--postcode=10115", "--Products=A;B=C", "--help" });

            Assert.Equal("10115", options.PostCode);
            Assert.Equal("A;B=C", options.Products);
            Assert.True(options.Help);

            string output = TestUmgebung.KonsolenAusgabe(CommandLineManager.DisplayHelp<Options>);
            // Every public property of Options must appear as --Name in the help text.
            foreach (var property in typeof(Options).GetProperties())
            {
                Assert.Contains("--" + property.Name, output);
            }
        }

        [Theory]
        [InlineData("--Foo=1")]
        [InlineData("PostCode=10115")]
        [InlineData("--PostCode")]
        public void Parse_WeistUngueltigeArgumenteAb(string arg)
        {
            // The three rejected forms are an unknown name, a missing -- prefix and a non-bool
            // option without '='. The message must quote the offending argument.
            var ex = Assert.Throws<InvalidOptionValueException>(() => CommandLineManager.Parse<Options>(new[] { arg }));
            Assert.Contains(arg, ex.Message);
        }

        [Fact]
        public void ErsterStart_StandardKonfigWirdAlsDruckerGelesen_UndSchreibenLesen()
        {
            // rootData lies one level below the program's root folder. That root holds the log
            // folder and sits in a company folder directly under the test AppData.
            string root = Path.GetDirectoryName(Program.rootData);
            Assert.True(Directory.Exists(Path.Combine(root, "log")));
            Assert.Equal(Path.Combine(TestUmgebung.AppData, "Dortatix GmbH"), Path.GetDirectoryName(root));

            var konfigService = new KonfigService();
            // Right after PathInjection, the default config exists and names Microsoft Print to
            // PDF as the printer.
            Assert.True(konfigService.ReadConfig(out string drucker));
            Assert.Equal("Microsoft Print to PDF", drucker);

            Assert.True(konfigService.WriteConfig("Zebra ZD420"));
            Assert.True(konfigService.ReadConfig(out drucker));
            Assert.Equal("Zebra ZD420", drucker);
            // Writes the default back so later tests that read the config still see it.
            Assert.True(konfigService.WriteConfig("Microsoft Print to PDF"));
        }

        [Fact]
        public void ReadConfig_OhneDatei_MeldetFehler()
        {
            string rootPath = KonfigService.RootPath;
            try
            {
                KonfigService.RootPath = TestUmgebung.NeuerOrdner();
                var konfigService = new KonfigService();
                Assert.False(konfigService.ReadConfig(out string drucker));
                // A missing file gives false, an empty printer and the text in LastError rather
                // than an exception.
                Assert.Equal("", drucker);
                Assert.Equal("Konfig Datei nicht gefunden!", konfigService.LastError);
            }
            finally
            {
                KonfigService.RootPath = rootPath;
            }
        }

        [Fact]
        public void Logwrite_FehlgeschlagenesSchreiben_LandetInDerInternenListe()
        {
            string pfad = Logwrite.Pfad;
            try
            {
                // A folder that does not exist makes writing fail. Error must not throw but keep
                // the exception text in InternMessageList.
                Logwrite.Pfad = Path.Combine(TestUmgebung.AppData, "fehlt", "log");
                Logwrite.Error("nicht schreibbar");
                Assert.Contains(Logwrite.InternMessageList, m => m.Contains("DirectoryNotFoundException"));
            }
            finally
            {
                Logwrite.Pfad = pfad;
            }
        }

        [Fact]
        public void Logwrite_SchreibtAuchUnterFremderKulturInDieTagesdatei()
        {
            TestUmgebung.UnterKultur("en-US", () => Logwrite.Debug("Eintrag unter en-US"));
            // In the day file's name format dd.MM.yyyy the dots are literal, so the name built
            // here under the test's culture matches the one written under en-US.
            Assert.Contains("Eintrag unter en-US", File.ReadAllText(Path.Combine(Logwrite.Pfad, DateTime.Now.ToString("dd.MM.yyyy") + ".txt")));
        }

        [Fact]
        public void ErrorForm_ZeigtFehlerdatei_UndNeueZeilen()
        {
            File.WriteAllLines(Program.ErrorLogFile, new[] { "erster Fehler", "zweiter Fehler" });
            using (var form = new ErrorForm())
            {
                // Splitting on '\n' alone means the text must not carry '\r' separators, or the
                // comparison fails.
                Assert.Equal(new[] { "erster Fehler", "zweiter Fehler" }, form.LogBox.Text.TrimEnd().Split('\n'));

                File.AppendAllText(Program.ErrorLogFile, "dritter Fehler\n");
                // RefreshLog must reread the file so the appended third line becomes the last one.
                form.RefreshLog();
                Assert.EndsWith("dritter Fehler", form.LogBox.Text.TrimEnd());
            }
        }
    }
}
