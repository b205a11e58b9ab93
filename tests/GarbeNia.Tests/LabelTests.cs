using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia.Models;
using Xunit;

namespace GarbeNia.Tests
{
    public sealed class BrasaDexFixture : StandIn
    {
        public const string ApiKey = "test-key-4711";

        public BrasaDexFixture() : base("BrasaDexApi", ApiKey)
        {
            // Port is already assigned by StandIn's property initializer when this line runs.
            Environment.SetEnvironmentVariable("BRASADEX_API_URL", $"http://127.0.0.1:{Port}/v1/getLabel");
        }
    }

    public class LabelTests : IClassFixture<BrasaDexFixture>
    {
        // der Stand-in läuft, BRASADEX_API_URL zeigt auf ihn
        public LabelTests(BrasaDexFixture api)
        {
            TestUmgebung.Bereit();
            // The GemBox classes refuse Load and Save until a license is set. The free key limits
            // documents to two pages, which the merge test exactly reaches.
            GemBox.Pdf.ComponentInfo.SetLicense("FREE-LIMITED-KEY");
        }

        private static Options Kunde(string apiKey = BrasaDexFixture.ApiKey, string postCode = "10115")
        {
            // Products is one ';'-separated string. The post code varies between tests so each
            // label can be told apart in the PDF text.
            return new Options { ApiKey = apiKey, PostCode = postCode, Country = "DE", Gender = "Frau", CustName = "Erika Musterfrau", Products = "Tisch;Stuhl" };
        }

        private static BrasaDexInfo Info(Options options)
        {
            // Splitting on ';' turns Tisch;Stuhl into two products. custB2B is always true here,
            // hence the expected B2B: ja.
            return new BrasaDexInfo { custGender = options.Gender, custAddrZip = options.PostCode, custAddrCountry = options.Country, custB2B = true, custName = options.CustName, products = options.Products.Split(';') };
        }

        // Label über das API holen, wie Main es tut
        private static async Task<string> LabelHolen(Options options)
        {
            // A tick count gives each fetch its own name. The leading backslash is trimmed again
            // before the name is combined with rootData.
            Program.Filename = @"\" + DateTime.Now.Ticks + ".pdf";
            Assert.True(await Program.getAsync(Info(options), options));
            return Path.Combine(Program.rootData, Program.Filename.TrimStart('\\'));
        }

        private static string PdfText(string path)
        {
            return Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(path));
        }

        [Fact]
        public async Task GetAsync_SpeichertLabelMitDenKundendaten()
        {
            string label = await LabelHolen(Kunde());

            string pdf = PdfText(label);
            Assert.StartsWith("%PDF", pdf);
            foreach (string text in new[] { "Name: Erika Musterfrau", "PLZ: 10115", "Land: DE", "B2B: ja", "Tisch", "Stuhl" })
            {
                Assert.Contains(text, pdf);
            }
        }

        [Fact]
        public async Task PrintPDFGemBox_DrucktAufDenDrucker()
        {
            Options options = Kunde();
            await LabelHolen(options);
            // A GUID in the name makes the print folder new, so Single finds exactly the one file
            // this print wrote.
            string printer = "Testdrucker " + Guid.NewGuid().ToString("N");

            Program.PrintPDFGemBox(printer, Program.rootData, Program.Filename, options);

            string printed = Directory.GetFiles(Path.Combine(Path.GetTempPath(), "GemBox.Pdf.Print", printer)).Single();
            Assert.Contains("PLZ: 10115", PdfText(printed));
        }

        [Fact]
        public async Task PrintPDFGemBox_SpeichertAlsPdf()
        {
            Options options = Kunde(postCode: "80331");
            await LabelHolen(options);
            // The test expects the label in this ToPDF file when the printer is Microsoft Print to
            // PDF.
            options.ToPDF = Path.Combine(TestUmgebung.NeuerOrdner(), "label.pdf");

            Program.PrintPDFGemBox("Microsoft Print to PDF", Program.rootData, Program.Filename, options);

            Assert.Contains("PLZ: 80331", PdfText(options.ToPDF));
        }

        [Fact]
        public async Task MergeLabelToInvoice_HaengtLabelAnRechnung()
        {
            // Two labels with different post codes serve as invoice and label, so their order in
            // the merged file can be checked.
            string invoice = await LabelHolen(Kunde(postCode: "11111"));
            string label = await LabelHolen(Kunde(postCode: "22222"));
            string merged = Path.Combine(TestUmgebung.NeuerOrdner(), "merged.pdf");

            Program.MergeLabelToInvoice(invoice, label, merged);

            using (var document = GemBox.Pdf.PdfDocument.Load(merged))
            {
                // Loading the result passes the free two-page limit only because it has exactly
                // two pages.
                Assert.Equal(2, document.Pages.Count);
            }
            string pdf = PdfText(merged);
            // The invoice's text must come before the label's, since the label is appended.
            Assert.True(pdf.IndexOf("PLZ: 11111") < pdf.IndexOf("PLZ: 22222"));
        }

        [Fact]
        public void DeleteFiles_LoeschtNurAlteDateien()
        {
            string dir = TestUmgebung.NeuerOrdner();
            string alt = Path.Combine(dir, "alt.pdf");
            string neu = Path.Combine(dir, "neu.pdf");
            File.WriteAllText(alt, "alt");
            File.WriteAllText(neu, "neu");
            // Three days old, beyond the 2 passed to DeleteFiles, while neu keeps the current
            // time.
            File.SetLastWriteTime(alt, DateTime.Now.AddDays(-3));

            Assert.True(Program.DeleteFiles(dir, 2, Kunde()));
            Assert.False(File.Exists(alt));
            Assert.True(File.Exists(neu));

            // A directory that does not exist gives false.
            Assert.False(Program.DeleteFiles(Path.Combine(dir, "fehlt"), 2, Kunde()));
        }

        [Fact]
        public async Task GetAsync_ApiFehlerLandenInDerFehlerdatei()
        {
            // All three calls share this name. The last assert checks that none of them left a
            // label file.
            Program.Filename = @"\" + DateTime.Now.Ticks + ".pdf";

            Options falscherKey = Kunde(apiKey: "falsch", postCode: "33333");
            Assert.False(await Program.getAsync(Info(falscherKey), falscherKey));
            Options ohnePlz = Kunde(postCode: "");
            Assert.False(await Program.getAsync(Info(ohnePlz), ohnePlz));
            Options ohneKey = Kunde(apiKey: "", postCode: "44444");
            Assert.False(await Program.getAsync(Info(ohneKey), ohneKey));

            string[] lines = File.ReadAllLines(Program.ErrorLogFile);
            // Error lines end with post code, country, status and message. An empty post code
            // leaves two spaces after Plz:.
            Assert.Contains(lines, l => l.EndsWith(": Plz: 33333 im Land: DE Fehler: 401 Unauthorized"));
            Assert.Contains(lines, l => l.EndsWith(": Plz:  im Land: DE Fehler: 422 Missing Required Information"));
            // The empty key must not produce such an API error line.
            Assert.DoesNotContain(lines, l => l.Contains("44444"));
            Assert.False(File.Exists(Path.Combine(Program.rootData, Program.Filename.TrimStart('\\'))));
        }

        [Fact]
        public void GarbeNiaExe_WieVomWorkflowGestartet_SpeichertLabel()
        {
            string toPdf = Path.Combine(TestUmgebung.NeuerOrdner(), "label.pdf");
            string appData = TestUmgebung.NeuerOrdner();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarbeNia.exe");
            // Options are passed as --Name=value, and arguments whose value holds a space are
            // quoted as a whole.
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" --ApiKey={BrasaDexFixture.ApiKey} --PostCode=55555 --Country=AT \"--CustName=Max Mustermann\" --Gender=Herr --CustB2B=false \"--Products=Lampe;Regal\" --ShowErrorLog=false --JtlDatabasePass=Wawi-Pass --ToPDF={toPdf}")
            {
                UseShellExecute = false
            };
            // A fresh XDG_CONFIG_HOME gives the started program its own config and log folders.
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = appData;
            psi.EnvironmentVariables["LANG"] = "de_DE.UTF-8";
            // Disposing only frees the handle while the program keeps running, so the test waits
            // for the output file instead.
            using (Process.Start(psi))
            {
            }

            var stopwatch = Stopwatch.StartNew();
            // Polls every 200 ms for up to 60 seconds. If the file never appears, PdfText throws
            // on it.
            while (!File.Exists(toPdf) && stopwatch.Elapsed < TimeSpan.FromSeconds(60))
            {
                Thread.Sleep(200);
            }
            // The file can exist before writing is done, so a short extra wait comes before
            // reading it.
            Thread.Sleep(500);
            string pdf = PdfText(toPdf);
            Assert.Contains("Name: Max Mustermann", pdf);
            Assert.Contains("B2B: nein", pdf);
            Assert.Contains("Regal", pdf);

            // Zugangsdaten stehen nicht im Log, weder im Klartext noch als Bytes
            string log = File.ReadAllText(Path.Combine(appData, "Dortatix GmbH", "GarbeNia", "log", DateTime.Now.ToString("dd.MM.yyyy") + ".txt"));
            // The API key argument must appear masked.
            Assert.Contains("Argument: --ApiKey=***", log);
            foreach (string geheim in new[] { BrasaDexFixture.ApiKey, "Wawi-Pass" })
            {
                Assert.DoesNotContain(geheim, log);
                // BitConverter.ToString gives hyphen-separated hex pairs, so a byte dump of a
                // secret would be caught too.
                Assert.DoesNotContain(BitConverter.ToString(Encoding.UTF8.GetBytes(geheim)), log);
            }
        }
    }
}
