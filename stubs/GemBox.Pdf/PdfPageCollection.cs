// Ersatz (Stand-in) für GemBox.Pdf: Seitenliste eines Dokuments, auf PDFsharp aufgesetzt.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GemBox.Pdf
{
    public sealed class PdfPageCollection : IEnumerable<PdfPage>
    {
        private readonly PdfSharp.Pdf.PdfDocument document;

        internal PdfPageCollection(PdfSharp.Pdf.PdfDocument document)
        {
            this.document = document;
        }

        public int Count => document.PageCount;

        public PdfPage AddClone(PdfPage page)
        {
            return new PdfPage(document.AddPage(page.Page));
        }

        public IEnumerator<PdfPage> GetEnumerator()
        {
            return document.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => new PdfPage(p)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class PdfPage
    {
        internal PdfSharp.Pdf.PdfPage Page { get; }

        internal PdfPage(PdfSharp.Pdf.PdfPage page)
        {
            Page = page;
        }
    }
}
