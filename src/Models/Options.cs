/*
 * Declares the options that CommandLineManager.Parse fills from --Name=Value arguments and that
 * DisplayHelp lists with their Description texts. Only Help is a bool, so only --Help works as a
 * bare switch. Every other option, including the true/false ones, is kept as a string and must be
 * given with a value; interpreting those strings is left to the code that reads them. Options that
 * are not passed stay null.
 */
using System.ComponentModel;

namespace GarbeNia.Models
{
    /// <summary>
    /// Die Startoptionen aus dem JTL-Workflow (--Name=Wert)
    /// </summary>
    public class Options
    {
        [Description("Zeigt diese Hilfe an")]
        public bool Help { get; set; }

        [Description("API-Schlüssel für BrasaDex")]
        public string ApiKey { get; set; }

        [Description("Postleitzahl des Kunden")]
        public string PostCode { get; set; }

        [Description("Land des Kunden (ISO)")]
        public string Country { get; set; }

        [Description("Anrede/Geschlecht des Kunden")]
        public string Gender { get; set; }

        [Description("Name des Kunden")]
        public string CustName { get; set; }

        /// <summary>
        /// This is text here even though BrasaDexInfo.custB2B is a bool, so Parse rejects --CustB2B
        /// without a value instead of reading it as true.
        /// </summary>
        [Description("Geschäftskunde: true oder false")]
        public string CustB2B { get; set; }

        [Description("Artikel, getrennt durch Semikolon")]
        public string Products { get; set; }

        [Description("Pfad der PDF-Datei, in die das Label (oder Rechnung mit Label) gespeichert wird, statt zu drucken")]
        public string ToPDF { get; set; }

        [Description("Pfad der Rechnungs-PDF, an die das Label angehängt wird")]
        public string InvoicePathName { get; set; }

        [Description("Drucker aus der JTL-Wawi-Datenbank holen: true oder false")]
        public string UseWmsVersion { get; set; }

        [Description("Fehlerfenster anzeigen: true (Standard) oder false")]
        public string ShowErrorLog { get; set; }

        [Description("SQL Server der JTL-Wawi (Server oder Server,Port)")]
        public string JtlServer { get; set; }

        [Description("Datenbank der JTL-Wawi")]
        public string JtlDatabase { get; set; }

        [Description("Datenbankbenutzer")]
        public string JtlDatabaseUser { get; set; }

        [Description("Datenbankpasswort")]
        public string JtlDatabasePass { get; set; }

        [Description("JTL-Benutzer-Id (kBenutzer)")]
        public string JtlUserId { get; set; }

        [Description("Rechnername der Workstation")]
        public string JtlWorkstationName { get; set; }
    }
}
