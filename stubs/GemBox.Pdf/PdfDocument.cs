// Ersatz (Stand-in) für GemBox.Pdf.PdfDocument, auf PDFsharp aufgesetzt.
// Print ist ein Platzhalter für den Drucker (ein Gerät): jeder Druck wird als neue PDF-Datei
// im Ordner <Temp>/GemBox.Pdf.Print/<Druckername> abgelegt.
using System;
using System.IO;
using PdfSharp.Pdf.IO;

namespace GemBox.Pdf
{
    public sealed class PdfDocument : IDisposable
    {
        private readonly PdfSharp.Pdf.PdfDocument document;

        // true: aus einer Datei geladen (PDFsharp-Importmodus, Seiten können geklont werden)
        private readonly bool loaded;

        public PdfPageCollection Pages { get; }

        public PdfDocument() : this(NewDocument(), false)
        {
        }

        private PdfDocument(PdfSharp.Pdf.PdfDocument document, bool loaded)
        {
            this.document = document;
            this.loaded = loaded;
            Pages = new PdfPageCollection(document);
        }

        private static PdfSharp.Pdf.PdfDocument NewDocument()
        {
            ComponentInfo.CheckLicense();
            return new PdfSharp.Pdf.PdfDocument();
        }

        public static PdfDocument Load(string path)
        {
            ComponentInfo.CheckLicense();
            var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            ComponentInfo.CheckPageLimit(document.PageCount);
            return new PdfDocument(document, true);
        }

        public void Save(string path)
        {
            ComponentInfo.CheckLicense();
            ComponentInfo.CheckPageLimit(document.PageCount);
            Write(path);
        }

        public void Print(string printerName)
        {
            ComponentInfo.CheckLicense();
            string folder = Path.Combine(Path.GetTempPath(), "GemBox.Pdf.Print", printerName);
            Directory.CreateDirectory(folder);
            Write(Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.pdf"));
        }

        private void Write(string path)
        {
            if (!loaded)
            {
                document.Save(path);
                return;
            }

            // Ein importiertes Dokument wird über eine Kopie seiner Seiten geschrieben
            using (var copy = new PdfSharp.Pdf.PdfDocument())
            {
                foreach (PdfSharp.Pdf.PdfPage page in document.Pages)
                {
                    copy.AddPage(page);
                }
                copy.Save(path);
            }
        }

        public void Dispose()
        {
            document.Dispose();
        }
    }
}
