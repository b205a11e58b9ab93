// Ersatz (Stand-in) für GemBox.Pdf: GemBox.Pdf ist über NuGet nicht erhältlich.
// Nur die Teile, die GarbeNia aufruft; die PDF-Arbeit erledigt PDFsharp.
// Lizenz: ohne SetLicense geht nichts, bekannt ist nur der freie Schlüssel FREE-LIMITED-KEY
// (freier Modus: Dokumente mit mehr als 2 Seiten werden bei Load und Save abgewiesen).
using System;

namespace GemBox.Pdf
{
    public static class ComponentInfo
    {
        internal const string FreeKey = "FREE-LIMITED-KEY";
        internal const int FreePageLimit = 2;

        private static string license;

        public static void SetLicense(string serialKey)
        {
            if (serialKey != FreeKey)
            {
                throw new ArgumentException($"Unbekannter Lizenzschlüssel: {serialKey}");
            }
            license = serialKey;
        }

        internal static void CheckLicense()
        {
            if (license == null)
            {
                throw new InvalidOperationException("GemBox.Pdf: Es wurde keine Lizenz gesetzt (ComponentInfo.SetLicense).");
            }
        }

        internal static void CheckPageLimit(int pageCount)
        {
            if (pageCount > FreePageLimit)
            {
                throw new InvalidOperationException($"GemBox.Pdf: Der freie Modus erlaubt höchstens {FreePageLimit} Seiten, das Dokument hat {pageCount}.");
            }
        }
    }
}
