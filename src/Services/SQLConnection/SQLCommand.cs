/*
 * Builds T-SQL command text for a SQL Server database of articles, orders, invoices, shipments,
 * payments and stock, and returns it as plain strings; no method here opens a connection or runs
 * anything. The methods are static and independent and share no state, so they can be called in
 * any order. Values are written straight into the text, and most string arguments first pass
 * through EscapeSqlString. Several methods return multi-statement batches that declare variables,
 * branch with IF EXISTS, call stored procedures or yield more than one result set. Report ranges
 * send dates as dd.MM.yyyy strings converted with style 104.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


namespace GarbeNia.Services.SQLConnection


{
    /// <summary>
    /// Holds only static builders; each call returns a fresh SQL string and keeps nothing between
    /// calls.
    /// </summary>
    public static class SQLCommand

    {

        /// <summary>
        /// Doubles every single quote so the value can sit between quotes in a T-SQL string
        /// literal, e.g. O'Neil becomes O''Neil. It adds no surrounding quotes, so callers must
        /// supply them. A null input gives null, and C# concatenation turns that null into an empty
        /// string in the finished SQL.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Single-row version lookup with the column aliased as Version.
        /// </summary>
        public static string GetWawiVersion()
        {
            return "SELECT cVersion AS Version FROM tversion";

        }

        /// <summary>
        /// Lists every storage place with its key and name, unfiltered and unsorted.
        /// </summary>
        public static string GetLagerPlatzListe()
        {
            return @"SELECT kWarenLagerPlatz, cName FROM tWarenLagerPlatz";
        }

        /// <summary>
        /// Lists every shop key and name with no filter.
        /// </summary>
        public static string GetShopList()
        {
            return @"SELECT kShop, cName FROM tShop";
        }

        /// <summary>
        /// The class key is an int, so it is written in without quotes; one class can match several
        /// rate rows, and each comes back as its own row.
        /// </summary>
        public static string GetSteuersatz(int Steuerklasse)
        {
            return $@"SELECT fSteuersatz FROM tSteuersatz WHERE kSteuerklasse = {Steuerklasse}";
        }

        /// <summary>
        /// Returns only active categories with their names in language 1; kOberKategorie is
        /// returned so the caller can rebuild the tree, and a category without a language-1 name is
        /// left out by the inner join.
        /// </summary>
        public static string GetCategorieList()
        {
            return @" SELECT kat.kKategorie AS kKategorie,    kat.kOberKategorie AS kOberkategorie,  katSp.cName  FROM tkategorie kat  JOIN tKategorieSprache katSp ON katSp.kKategorie = kat.kKategorie WHERE katSp.kSprache = 1 AND kat.cAktiv ='Y' ";
        }

        /// <summary>
        /// cLagerAktiv and cTopArtikel are written as N'...' literals, so they go in exactly as
        /// passed; cTopArtikel defaults to N.
        /// </summary>
        public static string UpdateArtikel(int kArtikel, string cLagerAktiv, string cTopArtikel = "N", int? kDefinition = null)
        {
            // A null kDefinition becomes the SQL keyword NULL and clears the column; a value such
            // as 7 is written as the bare number 7.
            string definition = kDefinition.HasValue ? kDefinition.ToString() : "NULL";





            // dMod takes the client's local DateTime.Now in the sortable s format
            // (yyyy-MM-ddTHH:mm:ss, no time zone), not the server time.
            return $@"UPDATE [dbo].[tArtikel] SET cLagerAktiv = N'{EscapeSqlString(cLagerAktiv)}', cTopArtikel = N'{EscapeSqlString(cTopArtikel)}', kDefinition = {definition}, dMod = '{DateTime.Now:s}' WHERE kArtikel = {kArtikel};";
        }

        /// <summary>
        /// Matches the order number exactly against the order-management view and returns the
        /// delivery address, gross order value and shipping method name under German column
        /// aliases.
        /// </summary>
        public static string GetAuftrag(string Auftragsnummer)
        {
            return @" SELECT   cAuftragsnummer AS Auftragsnummer,  cLieferadresseFirma AS Firma,  cLieferadresseTitel AS Titel,  cLieferadresseAnrede AS Anrede,  cLieferadresseVorname AS Vorname,  cLieferadresseNachname AS Nachname,  cLieferadresseStrasse AS Strasse,  cLieferadresseOrt AS Ort,  cLieferadressePlz AS PLZ,  cLieferadresseLandIso AS ISO,  cLieferadresseTelefon AS Telefon,  cLieferadresseMail AS Mail,  fAuftragswertBrutto AS BetragBrutto,  cVersandartname AS Versandart  FROM Verkauf.lvAuftragsverwaltung  WHERE cAuftragsnummer ='" + EscapeSqlString(Auftragsnummer) + "' ";
        }

        /// <summary>
        /// Returns the internal key for an order number; the caller gets no row when the number is
        /// unknown.
        /// </summary>
        public static string GetAuftragsKey(string cAuftragsnummer)
        {
            return $"SELECT kAuftrag FROM Verkauf.tAuftrag WHERE cAuftragsNr = '{EscapeSqlString(cAuftragsnummer)}'";
        }


        /// <summary>
        /// Adds gross price times delivered quantity over order positions on delivery notes that
        /// have at least one shipment with an empty ident code. Example: positions 10.00 × 2 and
        /// 5.00 × 1 on such a note give 25.00. Positions on notes whose shipments all carry an
        /// ident code are left out, and if nothing matches, SUM returns NULL, not 0.
        /// </summary>
        public static string GetAuftragsSum(int kAuftrag)
        {
            return $@"
                    SELECT SUM(fVKBrutto * fGeliefert) AS sum
                    FROM Verkauf.lvAuftragsposition ap
                    JOIN tLieferschein ls ON ls.kBestellung = ap.kAuftrag
                    JOIN tLieferscheinPos lsp ON lsp.kLieferschein = ls.kLieferschein
                    WHERE ap.kAuftragPosition = lsp.kBestellPos AND kAuftrag = {kAuftrag}
                    AND EXISTS (
                        SELECT 1 
                        FROM tVersand vs 
                        WHERE vs.kLieferschein = ls.kLieferschein AND vs.cIdentCode = ''
                    )";
        }

        /// <summary>
        /// Lists the custom fields of one order whose group name contains cGruppenname, read from
        /// language row 0. Each value type gets its own column, and NULLs become empty strings so
        /// every column is text. Dates are formatted in German short date style. An empty group
        /// name gives LIKE '%%', which matches any non-null group.
        /// </summary>
        public static string GetAuftragEigeneFelder(int kAuftrag, string cGruppenname)
        {







            return $@"SELECT AttSprache.cName AS 'Eigenes Feld',
                             ISNULL(VKAttSprache.[cWertVarchar], '') AS 'Text',
                             ISNULL(CONVERT(VARCHAR, VKAttSprache.[nWertInt]), '') AS 'Wert Integer',
                             ISNULL(CONVERT(VARCHAR, VKAttSprache.[fWertDecimal]), '') AS 'Wert Dezimal',
                             ISNULL(FORMAT(VKAttSprache.[dWertDateTime], 'd', 'de-de'), '') AS 'Datum'
                              FROM [Verkauf].[tAuftragAttributSprache] AS VKAttSprache
                              JOIN [Verkauf].[tAuftragAttribut] AS VKAtt ON VKAtt.kAuftragAttribut = VKAttSprache.kAuftragAttribut
                              JOIN [dbo].[tAttributSprache] AS AttSprache ON AttSprache.kAttribut = VKAtt.kAttribut
                              JOIN [dbo].[tAttribut] AS att ON att.kAttribut = VKAtt.kAttribut
                              WHERE VKAtt.kAuftrag = {kAuftrag}
                              AND VKAttSprache.kSprache = 0
                              AND cGruppeName like '%{EscapeSqlString(cGruppenname)}%'"
                ;


        }



        /// <summary>
        /// Returns a three-statement batch. The first SELECT lists shop/article pairs that have no
        /// category in the sales-channel data. The second SELECT returns the article if it is
        /// flagged as a partial-quantity article. The INSERT then activates the article in the shop
        /// with cInet Y, cDelInet N and nAktion 1.
        /// </summary>
        public static string SetShopAktiv(int kShop, int kArtikel)
        {

            // The format arguments run kShop, kArtikel, kArtikel, kShop to fill {0} to {3}. The
            // LEFT JOIN with IS NULL inserts only when no tArtikelShop row exists for that article
            // and shop, so running the batch twice adds just one row.
            return string.Format(@"
                    DECLARE @kShop_0 int = {0};
                    DECLARE @kArtikel_0 int = {1};

                    SELECT shop.kShop, artikel.kArtikel 
                    FROM dbo.tArtikel AS artikel 
                    JOIN dbo.tShopScx AS shop ON 1=1 
                    LEFT JOIN SCX.tVerkaufskanalArtikelData ON tVerkaufskanalArtikelData.kArtikel = artikel.kArtikel
                    WHERE shop.kShop IN (@kShop_0) 
                    AND artikel.kArtikel IN (@kArtikel_0)
                    AND tVerkaufskanalArtikelData.kCategory IS NULL;

                    SELECT artikel.kArtikel
                    FROM dbo.tArtikel AS artikel
                    WHERE artikel.nIstTeilmengenArtikel = 1 AND artikel.kArtikel IN (@kArtikel_0);

                    DECLARE @p_0 int = {2};
                    DECLARE @kShop int = {3};
                    INSERT INTO dbo.tArtikelShop(kArtikel,kShop, cInet, cDelInet, nAktion)
                        SELECT dbo.tArtikel.kArtikel, @kShop as kShop, 'Y' as cINET, 'N' as delINt, 1 as nAktion
                        FROM dbo.tArtikel 
                        LEFT JOIN dbo.tArtikelShop ON dbo.tArtikelShop.kArtikel = dbo.tArtikel.kArtikel AND dbo.tArtikelShop.kShop = @kShop 
                        where dbo.tArtikel.kArtikel IN (@p_0) 
                        AND dbo.tArtikelShop.kArtikel IS NULL;",
                        kShop, kArtikel, kArtikel, kShop);
        }



        /// <summary>
        /// bild and vorschauBild go into the text unquoted as the varbinary values, so they must
        /// already be written as T-SQL binary literals; the two string arguments are escaped and
        /// quoted.
        /// </summary>
        public static string InsertPictureToDatabase(string quelle, string bild, int dateigroesse, int breite, int hoehe, string hash, string vorschauBild, int vorschauDateigroesse, int vorschauBreite, int vorschauHoehe)
        {







            // Deduplicates by hash. If tBild already has a row with this cHash, the batch returns
            // that row's key; if not, it inserts the picture with an empty checksum and both
            // timestamps set to GETDATE(), and returns the new key from OUTPUT. Either way the
            // caller reads one result set of kBild plus nSetIndex 1. Text longer than the declared
            // variable lengths is cut to fit on assignment.
            return string.Format(@"
                    DECLARE @pQuelle_1 nvarchar(98) = N'{0}';
                    DECLARE @pBild_1 varbinary(max)  = {1};
                    DECLARE @pDateigroesse_1 int = {2};
                    DECLARE @pBreite_1 int = {3};
                    DECLARE @pHoehe_1 int = {4};
                    DECLARE @pHash_1 nvarchar(173) = N'{5}';
                    DECLARE @pVorschauBild_1 varbinary(6354) = {6};
                    DECLARE @pVorschauDateigroesse_1 int = {7};
                    DECLARE @pVorschauBreite_1 int = {8};
                    DECLARE @pVorschauHoehe_1 int = {9};

                    DECLARE @outTable TABLE (kBild INT NOT NULL,
                                             nSetIndex INT NOT NULL);

                    IF EXISTS  (SELECT 1
                               FROM   dbo.tBild
                               WHERE  tBild.cHash = @pHash_1)
                    BEGIN
                        INSERT INTO @outTable
                        SELECT tBild.kBild, 1
                        FROM   dbo.tBild
                        WHERE  tBild.cHash = @pHash_1;
                    END
                    ELSE
                    BEGIN
                        INSERT INTO dbo.tBild (cQuelle, bBild, nDateigroesse, nBreite, nHoehe, cHash, cChecksum, bVorschauBild,
                                               nVorschauDateigroesse, nVorschauBreite, nVorschauHoehe, dErstellt, dAenderung)
                        OUTPUT Inserted.kBild, 1
                        INTO @outTable
                        VALUES (@pQuelle_1, @pBild_1, @pDateigroesse_1, @pBreite_1, @pHoehe_1, @pHash_1, N'', @pVorschauBild_1,
                            @pVorschauDateigroesse_1, @pVorschauBreite_1, @pVorschauHoehe_1, GETDATE(), GETDATE());
                    END;

                    SELECT [@outTable].kBild, [@outTable].nSetIndex
                    FROM   @outTable;",EscapeSqlString(quelle), bild, dateigroesse, breite, hoehe, EscapeSqlString(hash), vorschauBild, vorschauDateigroesse, vorschauBreite, vorschauHoehe);


        }


        /// <summary>
        /// Prüft ob ein Drucker im Wawi hinterlegt ist
        /// </summary>
        /// <param name="rechnername">Rechnername der beim Login geloggt ist</param>
        /// <param name="benutzerId">Benutzer Id kBenutzer</param>
        public static string GetPrinter(string rechnername, int benutzerId)
        {
            // An empty or null computer name is only logged; the query is still built and then
            // matches an empty name.
            if (string.IsNullOrEmpty(rechnername))
            {
                Logwrite.Error("GetPrinter: Rechnername darf nicht null oder leer sein.");
            }

            // LIKE is used without added wildcards, so the name must match whole, but any % or _
            // in the computer name acts as a wildcard. The result is narrowed to the user key and
            // print document type 1.
            return "SELECT cDruckerName, cRechnername FROM [Shipping].[tShippingPrinterConfiguration] " +
                $"WHERE cRechnername LIKE '{EscapeSqlString(rechnername)}' AND kBenutzer = {benutzerId} AND kPrintDocumentType = 1";
        }

        /// <summary>
        /// Erstellt eine SQL Query zum Verbinden von Bilddateien und Artikeln
        /// </summary>
        /// <param name="kArtikel">Artikelschlüssel</param>
        /// <param name="kPlattform">Plattformschlüssel</param>
        /// <param name="kShop">Shopschlüssel</param>
        /// <param name="kBild">Bildschlüssel</param>
        /// <param name="kEbayUser">Wenn ungleich 0, wird das Bild ebayspezifisch angelegt.</param>
        public static string AddPictureToArticle(int kArtikel, int kPlattform, int kShop, int kBild, int nInet, int kEbayUser, string cBildname)
        {
            // Platform 2 requires a real shop key. Any other platform accepts any kShop, including
            // 0.
            if (kPlattform == 2 && kShop <= 0)
            {
                throw new ArgumentException("Wenn kPlattform = 2, muss kShop > 0 sein.");
            }

            // Inserts the link only if no row exists for the same article, platform, eBay user,
            // shop and picture, so repeated calls add nothing. The new nNr is the highest existing
            // nNr in that article/platform/shop/eBay-user group plus one, whatever the picture.
            // Existing numbers 1 and 2 give 3, and an empty group gives COALESCE(NULL,0)+1 = 1.
            // The SELECT of @next_nNr returns a result set only when an insert happens; an
            // existing link gives the caller no rows.
            return string.Format(@"
            DECLARE @kArtikel INT = {0};
            DECLARE @kPlattform INT = {1};
            DECLARE @kShop INT = {2};
            DECLARE @kBild INT = {3};
            DECLARE @nInet INT = {4};
            DECLARE @kEbayUser INT = {5};
            DECLARE @cBildname NVARCHAR(50) = N'{6}';

            -- Prüfen, ob die Kombination aus kArtikel, kPlattform, kShop und kBild existiert
            IF NOT EXISTS (
                SELECT 1
                FROM tArtikelbildPlattform
                WHERE kArtikel = @kArtikel
                  AND kPlattform = @kPlattform
                  AND kEbayUser = @kEbayUser
                  AND kShop = @kShop
                  AND kBild = @kBild
            )
            BEGIN
                -- Prüfen, welche nNr für die Kombination kArtikel, kPlattform, kShop, kEbayUser und kBild als nächstes verwendet werden kann
                DECLARE @next_nNr INT = (
                    SELECT COALESCE(MAX(nNr), 0) + 1
                    FROM tArtikelbildPlattform
                    WHERE kArtikel = @kArtikel
                    AND kPlattform = @kPlattform
                    AND kShop = @kShop
                    AND kEbayUser = @kEbayUser
                );
                
                SELECT @next_nNr;
                -- Zeile mit der berechneten nNr hinzufügen
                INSERT INTO tArtikelbildPlattform (kBild, kArtikel, kPlattform, kShop, nNr, nInet, kEbayUser, cBildname)
                VALUES (@kBild, @kArtikel, @kPlattform, @kShop, @next_nNr, @nInet, @kEbayUser, @cBildname);
            END
            ",
                        kArtikel, kPlattform, kShop, kBild, nInet, kEbayUser, EscapeSqlString(cBildname));
        }


        /// <summary>
        /// One row per active, non-parent article number, with the purchase net price, ASIN, the
        /// largest description name and the largest tax rate of the article's tax class. The GROUP
        /// BY reduces several description rows per article to one.
        /// </summary>
        public static string GetArtikelInfoList()
        {
            return "SELECT cArtNr AS Artikelnummer, MAX(tArtikelBeschreibung.cName) AS Artikelname, cASIN AS ASIN, fEKNetto AS EKPreis, (SELECT DISTINCT MAX(tSteuersatz.fSteuersatz) FROM tSteuersatz WHERE tSteuersatz.kSteuerklasse = tArtikel.kSteuerklasse) AS Steuersatz FROM tArtikel JOIN tArtikelBeschreibung ON tArtikelBeschreibung.kArtikel = tArtikel.kArtikel WHERE tArtikel.cAktiv = 'Y' AND tArtikel.nIstVater = 0" +
                "Group BY tArtikel.cArtNr,cASIN,fEKNetto,tArtikel.kSteuerklasse ORDER BY tArtikel.cArtNr";
        }

        /// <summary>
        /// Platform 0 means no platform filter; any other value appends an equality test on
        /// nPlattform.
        /// </summary>
        public static string GetExternInvoices(DateTime dtStart, DateTime dtEnd, string search, int plattform)
        {
            string plattformString = "";
            if (plattform != 0)
            {
                plattformString = "AND Kunde.lvRechnungen.nPlattform = " + plattform;
            }
            // Invoice numbers are matched with LIKE '%search%', so an empty or null search matches
            // every invoice in the range. The lower bound is inclusive at midnight of dtStart. The
            // upper bound is midnight of the day after dtEnd, exclusive, so invoices from the
            // whole end day count: an end day D becomes the bound D+1 00:00.
            return "SELECT Kunde.lvRechnungen.kBestellung, Kunde.lvRechnungen.kFirma, Kunde.lvRechnungen.kKunde, Kunde.lvRechnungen.kRechnung, Kunde.lvRechnungen.fRechnungswert, Kunde.lvRechnungen.cWaehrung, Kunde.lvRechnungen.kSprache, Kunde.lvRechnungen.nPlattform, Kunde.lvRechnungen.cRechnungsadresseAnrede, Kunde.lvRechnungen.cRechnungsadresseVorname, Kunde.lvRechnungen.cRechnungsadresseNachname, Kunde.lvRechnungen.cRechnungsadresseTitel, Kunde.lvRechnungen.cRechnungsadresseFirma, Kunde.lvRechnungen.cRechnungsadresseZusatz, Kunde.lvRechnungen.cRechnungsadresseStrasse, Kunde.lvRechnungen.cRechnungsadresseAdresszusatz, Kunde.lvRechnungen.cRechnungsadressePlz, Kunde.lvRechnungen.cRechnungsadresseOrt, Kunde.lvRechnungen.cRechnungsadresseBundesland, Kunde.lvRechnungen.cRechnungsadresseLand, Kunde.lvRechnungen.cRechnungsadresseLandIso, Kunde.lvRechnungen.cRechnungsadresseTelefon, Kunde.lvRechnungen.cRechnungsadresseMobilTelefon, Kunde.lvRechnungen.cRechnungsadresseFax, Kunde.lvRechnungen.cRechnungsadresseMail " +
                         "FROM Kunde.lvRechnungen " +
                "WHERE(Kunde.lvRechnungen.dErstellt >=" +
                "  CONVERT(DATETIME,'" + dtStart.ToString("dd.MM.yyyy") + "', 104) AND Kunde.lvRechnungen.dErstellt <" +
                "  DATEADD(day, 1,CONVERT(DATETIME,'" + dtEnd.ToString("dd.MM.yyyy") + "', 104))) AND Kunde.lvRechnungen.cRechnungsnummer like '%" + EscapeSqlString(search) + "%' " + plattformString;

        }


        /// <summary>
        /// The order key arrives as a string and is compared as a quoted literal, leaving SQL
        /// Server to convert it to the column type.
        /// </summary>
        public static string GetBestellPos(string kBestellung)
        {

            return "SELECT tbestellpos.tArtikel_kArtikel, tbestellpos.cString, tbestellpos.cArtNr, tbestellpos.fVKNetto, tbestellpos.fMwSt, tbestellpos.nAnzahl, tbestellpos.fRabatt, tbestellpos.fVKPreis FROM tbestellpos WHERE tbestellpos.tBestellung_kBestellung = '" + EscapeSqlString(kBestellung) + "'";

        }

        /// <summary>
        /// MAX on a character column compares text, not numeric value, so it returns the highest
        /// number only while all numbers share the same length and prefix.
        /// </summary>
        public static string GetCurrentGutschriftNr()
        {

            return "SELECT MAX(cGutschriftNr) as cGutschriftNr FROM tgutschrift";
        }

        /// <summary>
        /// Looks up the form by exact name through LIKE without wildcards and returns its key and
        /// name.
        /// </summary>
        public static string GetCurrentGutschriftFormularID()
        {

            return "SELECT kFormular, cName FROM tFormular WHERE(cName like 'Rechnungskorrektur')";
        }

        public static string GetUserList()
        {
            return "SELECT kBenutzer, cLogin FROM tBenutzer";
        }

        public static string GetCompanyList()
        {
            return "SELECT kFirma, cName FROM tFirma";
        }

        /// <summary>
        /// A null or "0" company gives all warehouses. Any other value is appended unquoted, so it
        /// must be numeric text such as "3".
        /// </summary>
        public static string GetWarehouseList(string CompanyId)
        {
            if (CompanyId == null || CompanyId == "0")
            {
                return "SELECT kWarenLager, cName FROM tWarenLager";
            }
            else
            {
                return "SELECT kWarenLager, cName FROM tWarenLager WHERE kFirma = " + CompanyId;
            }
        }

        public static string GetProductGroupList()
        {
            return "SELECT kWarengruppe, cName FROM tWarengruppe";
        }

        public static string GetBrandList()
        {
            return "SELECT kHersteller, cName FROM tHersteller";
        }

        /// <summary>
        /// Only shipping methods flagged active (cAktiv = 'Y') are returned, and only their names.
        /// </summary>
        public static string GetShippingTypeList()
        {
            return "SELECT cName FROM tversandart WHERE cAktiv = 'Y'";
        }

        /// <summary>
        /// Uses the same inclusive-start, end-day-plus-one bounds as the invoice queries and
        /// returns the invoice keys of credit notes created in that range.
        /// </summary>
        public static string GetCorrectedInvoicesList(DateTime dtStart, DateTime dtEnd)
        {

            return "SELECT kRechnung FROM tGutschrift WHERE(tGutschrift.dErstellt >=" +
               "  CONVERT(DATETIME,'" + dtStart.ToString("dd.MM.yyyy") + "', 104) AND tGutschrift.dErstellt <" +
               "  DATEADD(day, 1,CONVERT(DATETIME,'" + dtEnd.ToString("dd.MM.yyyy") + "', 104)))";
        }

        public static string GetPlattformList()
        {
            return "SELECT nPlattform, cName FROM tPlattform ";
        }


        public static string GetEbayStores()
        {
            // Returns every column of the eBay store table, so the result shape follows the table
            // definition.
            return "SELECT * FROM dbo.ebay_data_store";

        }

        /// <summary>
        /// Sums sold articles per article over orders created in the range, skipping positions
        /// without an article, with a zero sale price, or in cancelled orders. kFirma and
        /// kPlattform filter only when greater than 0, so the default -1 means all.
        /// </summary>
        public static string GetArtikelSales(DateTime dtStart, DateTime dtEnd, int kFirma = -1, int kPlattform = -1, bool separateRabatt = false)
        {
            string separateRabattAnzahlAddition = "";
            string separateRabattAddition = "";
            string filterFirma = "";
            string filterPlatform = "";

            if (kFirma > 0)
            {
                filterFirma = " AND tBestellung.kFirma = " + kFirma + " ";
            }
            if (kPlattform > 0)
            {
                filterPlatform = " AND tBestellung.nPlatform = " + kPlattform + " ";
            }

            // With separateRabatt the discount rate joins the GROUP BY, so each article gives one
            // row per distinct rate, and RabattAnzahl shows the quantity for rows whose rate is
            // above 0 (NULL otherwise).
            if (separateRabatt == true)
            {
                separateRabattAnzahlAddition = "CASE WHEN tbestellpos.fRabatt > 0 THEN CONVERT(decimal(10,2),sum(tbestellpos.nAnzahl)) END AS RabattAnzahl, ";
                separateRabattAddition = ",tbestellpos.fRabatt ";
            }

            // ArtName prefers the platform-1 description and falls back to the position text.
            // Rabatt = sum(rate × net × qty) / 100, and DB1 = net − purchase − discount. Example:
            // 3 units at 20.00 net, 12.00 purchase, 10 % rate give VKPreisNetto 60.00,
            // EKPreisNetto 36.00, Rabatt 6.00, DB1 18.00. MwST takes the smallest rate in the
            // group.
            return "SELECT tbestellpos.cArtNr, CASE WHEN (SELECT DISTINCT TOP(1)(tArtikelBeschreibung.cName) FROM tArtikelBeschreibung WHERE tArtikelBeschreibung.kArtikel = tbestellpos.tArtikel_kArtikel AND tArtikelBeschreibung.kPlattform = 1) IS NULL THEN (tbestellpos.cString) ELSE (SELECT DISTINCT TOP(1)(tArtikelBeschreibung.cName) FROM tArtikelBeschreibung WHERE tArtikelBeschreibung.kArtikel = tbestellpos.tArtikel_kArtikel AND tArtikelBeschreibung.kPlattform = 1) END  AS ArtName, CONVERT(decimal(10,2),Min(tbestellpos.fMwSt)) as MwST, CONVERT(decimal(10,2),sum(tbestellpos.fVKNetto * tbestellpos.nAnzahl)) AS VKPreisNetto, CONVERT(decimal(10,2),sum(tbestellpos.fEKNetto * tbestellpos.nAnzahl)) AS EKPreisNetto, CONVERT(decimal(10,2),sum((tbestellpos.fRabatt * tbestellpos.fVKNetto * tbestellpos.nAnzahl)) / 100) AS Rabatt, " + separateRabattAnzahlAddition + "CONVERT(decimal(10,2),sum(tbestellpos.nAnzahl)) AS Anzahl, CONVERT(decimal(10,2),sum((tbestellpos.fVKNetto * tbestellpos.nAnzahl) - (tbestellpos.fEKNetto * tbestellpos.nAnzahl) - (tbestellpos.fRabatt * tbestellpos.fVKNetto * tbestellpos.nAnzahl)/100)) AS DB1 from tbestellpos join tBestellung ON tBestellung.kBestellung = tbestellpos.tBestellung_kBestellung WHERE(tBestellung.dErstellt >= CONVERT(DATETIME,'" + dtStart.ToString("dd.MM.yyyy") + "', 104) AND tBestellung.dErstellt <" +
                "  DATEADD(day, 1,CONVERT(DATETIME,'" + dtEnd.ToString("dd.MM.yyyy") + "', 104))) AND tbestellpos.tArtikel_kArtikel > 0  and tbestellpos.fVKPreis > 0 AND tBestellung.nStorno != 1 " + filterFirma + filterPlatform +
                "GROUP by tbestellpos.tArtikel_kArtikel, tbestellpos.cArtNr, tbestellpos.cString  " + separateRabattAddition + "ORDER by cArtNr DESC";
        }

        /// <summary>
        /// Liefert die Einkaufspreise verschiedener Lieferanten mit dem jeweiligen Lagerbestand
        /// für den spezifizierten Artikel.
        /// </summary>
        public static string GetLieferanten(int kArtikel)
        {
            // One row per supplier offer for the article, cheapest purchase price first, with
            // prices and stock cast to two decimals. The stock comes from tlagerbestand through an
            // inner join, so an article without a stock row returns nothing.
            return $@"
                    SELECT tlieferant.cLieferantID, 
                       tLieferant.cFirma AS Lieferant,
                       CAST(tliefartikel.fEKNetto AS DECIMAL(10,2)) AS EKNetto,
                       CAST(lb.fLagerbestand AS DECIMAL(10,2)) AS Lagerbestand
                       FROM tliefartikel 
                       JOIN tLieferant ON tLieferant.kLieferant = tliefartikel.tLieferant_kLieferant
                       JOIN tArtikel ON tArtikel.kArtikel = tliefartikel.tArtikel_kArtikel
                       JOIN tlagerbestand lb ON lb.kArtikel = tArtikel.kArtikel 
                       WHERE tArtikel_kArtikel = {kArtikel}
                       ORDER BY tliefartikel.fEKNetto;";
        }


        public static string GetAmazonSellingPrices()
        {
            // Lists each marketplace offer with its gross price and the platform-1 article name
            // found through the seller SKU; an offer whose SKU matches no article gets a NULL
            // name.
            return @"
                SELECT a.cSellerSKU AS Artikelnummer,
                       p.cName AS Marktplatz,
                       CAST(a.fPrice AS DECIMAL(10, 2)) AS VKBrutto,
                       (SELECT cName FROM tArtikelBeschreibung be JOIN tArtikel art ON art.kArtikel = be.kArtikel WHERE art.cArtNr = a.cSellerSKU AND kPlattform = 1) AS Artikelname
                FROM dbo.pf_amazon_angebot AS a
                JOIN tPlattform AS p ON a.nPlattform = p.nPlattform";
        }

        public static string GetEbaySellingPrices()
        {
            // Like the marketplace price list, but every row gets the fixed marketplace label
            // 'ebay.de' and StartPrice as the price.
            return @"SELECT 
                a.SKU AS Artikelnummer, 
                'ebay.de' AS Marktplatz, 
                CAST(a.StartPrice AS DECIMAL(10, 2)) AS VKBrutto,
                (SELECT cName FROM tArtikelBeschreibung be JOIN tArtikel art ON art.kArtikel = be.kArtikel WHERE art.cArtNr = a.SKU AND kPlattform = 1) AS Artikelname
            FROM dbo.ebay_item AS a";
        }


        /// <summary>
        /// Same sums as GetArtikelSales, but broken down per order number and platform name. It
        /// counts only orders that are fully delivered, not cancelled and whose cType is not 'A',
        /// and it sorts newest order number first by text.
        /// </summary>
        public static string GetSales(DateTime dtStart, DateTime dtEnd, int kFirma = -1, int kPlattform = -1, bool separateRabatt = false)
        {
            string separateRabattAnzahlAddition = "";
            string separateRabattAddition = "";
            string filterFirma = "";
            string filterPlatform = "";

            if (kFirma > 0)
            {
                filterFirma = " AND tBestellung.kFirma = " + kFirma + " ";
            }
            if (kPlattform > 0)
            {
                filterPlatform = " AND tBestellung.nPlatform = " + kPlattform + " ";
            }



            // The separateRabatt switch works as in GetArtikelSales: it adds a RabattAnzahl column
            // and splits groups by discount rate.
            if (separateRabatt == true)
            {
                separateRabattAnzahlAddition = "CASE WHEN tbestellpos.fRabatt > 0 THEN CONVERT(decimal(10,2),sum(tbestellpos.nAnzahl)) END AS RabattAnzahl, ";
                separateRabattAddition = ",tbestellpos.fRabatt ";
            }

            return "SELECT tbestellpos.cArtNr, CASE WHEN (SELECT DISTINCT TOP(1)(tArtikelBeschreibung.cName) FROM tArtikelBeschreibung WHERE tArtikelBeschreibung.kArtikel = tbestellpos.tArtikel_kArtikel AND tArtikelBeschreibung.kPlattform = 1) IS NULL " +
                " THEN tbestellpos.cString ELSE (SELECT DISTINCT TOP(1)(tArtikelBeschreibung.cName) FROM tArtikelBeschreibung WHERE tArtikelBeschreibung.kArtikel = tbestellpos.tArtikel_kArtikel AND tArtikelBeschreibung.kPlattform = 1) END" +
                " AS ArtName, CONVERT(decimal(10,2),Min(tbestellpos.fMwSt)) as MwST, CONVERT(decimal(10,2),sum(tbestellpos.fVKNetto * tbestellpos.nAnzahl)) AS VKPreisNetto, CONVERT(decimal(10,2),sum(tbestellpos.fEKNetto * tbestellpos.nAnzahl)) AS EKPreisNetto, CONVERT(decimal(10,2),sum((tbestellpos.fRabatt * tbestellpos.fVKNetto * tbestellpos.nAnzahl)) / 100) AS Rabatt, " + separateRabattAnzahlAddition + "tBestellung.cBestellNr AS Auftrag, CONVERT(decimal(10,2),sum(tbestellpos.nAnzahl)) AS Anzahl, CONVERT(decimal(10,2),sum((tbestellpos.fVKNetto * tbestellpos.nAnzahl) - (tbestellpos.fEKNetto * tbestellpos.nAnzahl) - (tbestellpos.fRabatt * tbestellpos.fVKNetto * tbestellpos.nAnzahl)/100)) AS DB1, (SELECT DISTINCT TOP(1)(tPlattform.cName) FROM tPlattform WHERE tPlattform.nPlattform = tBestellung.nPlatform) AS Plattform" +
              " from tbestellpos join tBestellung ON tBestellung.kBestellung = tbestellpos.tBestellung_kBestellung WHERE(tBestellung.dErstellt >= CONVERT(DATETIME,'" + dtStart.ToString("dd.MM.yyyy") + "', 104) AND tBestellung.dErstellt <" +
                "  DATEADD(day, 1,CONVERT(DATETIME,'" + dtEnd.ToString("dd.MM.yyyy") + "', 104))) AND tBestellung.cType != 'A' AND tBestellung.nKomplettAusgeliefert = 1  AND tBestellung.nStorno != 1" + filterFirma + filterPlatform +
                "GROUP by tbestellpos.tArtikel_kArtikel, tbestellpos.cArtNr, tBestellung.cBestellNr, tbestellpos.cString, tBestellung.nPlatform   " + separateRabattAddition + "ORDER by cBestellNr DESC";
        }

        /// <summary>
        /// Sums order positions with article key 0, so only lines not bound to an article, grouped
        /// by their text and sorted by net total descending. Here the prices and discounts are
        /// summed per line without multiplying by quantity, while Anzahl still sums the quantities.
        /// </summary>
        public static string GetShippingSales(DateTime dtStart, DateTime dtEnd, int kFirma = -1, int kPlattform = -1, bool separateRabatt = false)
        {
            string separateRabattAnzahlAddition = "";
            string separateRabattAddition = "";
            string filterFirma = "";
            string filterPlatform = "";

            if (kFirma > 0)
            {
                filterFirma = " AND tBestellung.kFirma = " + kFirma + " ";
            }
            if (kPlattform > 0)
            {
                filterPlatform = " AND tBestellung.nPlatform = " + kPlattform + " ";
            }

            if (separateRabatt == true)
            {
                separateRabattAnzahlAddition = "CASE WHEN tbestellpos.fRabatt > 0 THEN CONVERT(decimal(10,2),sum(tbestellpos.nAnzahl)) END AS RabattAnzahl, ";
                separateRabattAddition = ",tbestellpos.fRabatt ";
            }

            return "select tbestellpos.cString AS ArtName, CONVERT(decimal(10,2),sum(tbestellpos.nAnzahl)) AS Anzahl, CONVERT(decimal(10,2),sum(tbestellpos.fVKNetto)) AS VKPreisNetto, CONVERT(decimal(10,2),sum(tbestellpos.fEKNetto)) AS EKPreisNetto, " + separateRabattAnzahlAddition + "CONVERT(decimal(10,2),sum((tbestellpos.fRabatt * tbestellpos.fVKNetto) / 100)) AS Rabatt" +
                " from tbestellpos join tBestellung ON tBestellung.kBestellung = tbestellpos.tBestellung_kBestellung WHERE(tBestellung.dErstellt >= CONVERT(DATETIME,'" + dtStart.ToString("dd.MM.yyyy") + "', 104) AND tBestellung.dErstellt <" +
                "  DATEADD(day, 1,CONVERT(DATETIME,'" + dtEnd.ToString("dd.MM.yyyy") + "', 104))) AND tbestellpos.tArtikel_kArtikel = 0 " + filterFirma + filterPlatform +
                "GROUP by tbestellpos.cString, tbestellpos.tArtikel_kArtikel,tbestellpos.cArtNr " + separateRabattAddition + "ORDER by VKPreisNetto DESC ";
        }

        /// <summary>
        /// Builds a stock valuation at the end of a given day. nPrice chooses the unit value: 0 the
        /// last purchase price, 1 the article's net purchase price, 2 the receipt's own price when
        /// above 0.0, else the article price. Any other nPrice returns null, not SQL. bBaseArtikel
        /// switches between one row per article and warehouse, and one row per warehouse,
        /// optionally grouped by product group.
        /// </summary>
        public static string GetWarehouseStock(DateTime date, int nPrice, bool bBaseArtikel, string strselectedWarehouse, string strselectedWaregroup)
        {
            string mainQuery = "";
            string prices = "";
            string addWarengruppe = "";
            string addKWarengruppe = "";
            string addWarengruppeWhere = "";
            string addWarehouseWhere = "";

            switch (nPrice)
            {
                case 0:
                    prices = "tArtikel.fLetzterEK";
                    break;
                case 1:
                    prices = "tArtikel.fEKNetto";
                    break;
                case 2:
                    prices = "(" +
                    "CASE " +
                    "WHEN tWarenLagerEingang.fEKEinzel > 0.0 THEN tWarenLagerEingang.fEKEinzel " +
                    "ELSE tArtikel.fEKNetto END)";
                    break;
                default:
                    return null;
            }

            // The label "Alle Läger" means no warehouse filter; any other text is matched by exact
            // name with LIKE.
            if (strselectedWarehouse != "Alle Läger")
            {
                addWarehouseWhere = " AND tWarenLager.cName LIKE '" + EscapeSqlString(strselectedWarehouse) + "' ";
            }

            // Product group modes. A specific group name adds the group column, groups by group
            // key and filters on that name. "Alle Warengruppen" adds the column and the grouping
            // without a filter. "Ohne Warengruppen" adds neither. Only the per-warehouse branch
            // uses these parts.
            if (strselectedWaregroup != "Alle Warengruppen" && strselectedWaregroup != "Ohne Warengruppen")
            {
                addWarengruppe = "MIN(tWarengruppe.cName) AS Warengruppe,";
                addKWarengruppe = "tArtikel.kWarengruppe, ";
                addWarengruppeWhere = " AND tWarengruppe.cName LIKE '" + EscapeSqlString(strselectedWaregroup) + "' ";
            }
            else if (strselectedWaregroup != "Ohne Warengruppen")
            {
                addWarengruppe = "MIN(tWarengruppe.cName) AS Warengruppe,";
                addKWarengruppe = "tArtikel.kWarengruppe, ";
            }

            // The cutoff is the chosen day at 23:59:59, built from unpadded year.month.day values
            // and converted with style 102. Stock is quantity received before the cutoff minus
            // quantity issued before it, per receipt. An issue without a date counts as issued
            // now.
            if (bBaseArtikel == true)
            {
                // Per-article branch: the HAVING clause keeps only article/warehouse pairs whose
                // remaining quantity is above 0.0. The \n after the SQL line comment ends that
                // comment, so ORDER BY is still run. Bestand is formatted with thousands
                // separators and EKGesamt as currency, both on the server.
                mainQuery =
                "DECLARE @Stichtag AS DATETIME = CONVERT(DATETIME, '" + date.Year.ToString() + "." + date.Month.ToString() + "." + date.Day.ToString() + " 23:59:59', 102);" +
                "SELECT tWarenLagerEingang.kArtikel AS kArtikel," +
                "tArtikel.cArtNr AS Artikelnummer," +
                "tArtikelBeschreibung.cName AS Artikelname," +
                "tWarenLager.cName AS Lager," +
                "FORMAT(SUM(tWarenLagerEingang.fAnzahl) - SUM(ISNULL(Warenausgang.fAnzahl, 0.0)),'#,0') AS Bestand, " +
                "FORMAT((SUM(tWarenLagerEingang.fAnzahl *  " + prices + "  ) -" +
                "SUM(ISNULL(Warenausgang.fAnzahl, 0.0) *   " + prices + "  )),'C') AS EKGesamt " +
                "FROM dbo.tWarenLagerEingang " +
                "JOIN dbo.tArtikel ON tWarenLagerEingang.kArtikel = tArtikel.kArtikel " +
                "JOIN dbo.tSpracheUsed ON nStandard = 1 " +
                "JOIN dbo.tArtikelBeschreibung ON tArtikel.kArtikel = tArtikelBeschreibung.kArtikel AND tSpracheUsed.kSprache = tArtikelBeschreibung.kSprache AND tArtikelBeschreibung.kPlattform = 1 " +
                "JOIN dbo.tWarenLagerPlatz ON tWarenLagerEingang.kWarenLagerPlatz = tWarenLagerPlatz.kWarenLagerPlatz " +
                "JOIN dbo.tWarenLager ON tWarenLagerPlatz.kWarenLager = tWarenLager.kWarenLager " +
                "LEFT JOIN (SELECT SUM(ISNULL(tWarenLagerAusgang.fAnzahl, 0.0)) AS fAnzahl," +
                "tWarenLagerAusgang.kWarenLagerEingang " +
                "FROM dbo.tWarenLagerAusgang " +
                "WHERE ISNULL(tWarenLagerAusgang.dErstellt, GETDATE()) < @Stichtag " +
                "GROUP BY tWarenLagerAusgang.kWarenLagerEingang " +
                ") AS Warenausgang ON tWarenLagerEingang.kWarenLagerEingang = Warenausgang.kWarenLagerEingang " +
                "WHERE tWarenLagerEingang.dErstellt < @Stichtag " + addWarehouseWhere +
                "GROUP BY" +
                "    tWarenLagerEingang.kArtikel,tArtikel.cArtNr,tArtikelBeschreibung.cName,tWarenLager.cName " +
                "HAVING SUM(tWarenLagerEingang.fAnzahl - ISNULL(Warenausgang.fAnzahl, 0.0)) > 0.0-- Nur Bestände > 0.0\n" +
                "ORDER BY tArtikel.cArtNr;";
            }
            else
            {
                // Per-warehouse branch: it has no HAVING, so warehouses whose remaining stock sums
                // to zero or less are still listed. The product group LEFT JOIN keeps articles
                // without a group, which then count under a NULL group.
                mainQuery =
                "DECLARE @Stichtag AS DATETIME = CONVERT(DATETIME, '" + date.Year.ToString() + "." + date.Month.ToString() + "." + date.Day.ToString() + " 23:59:59', 102);" +
                "SELECT tWarenLager.cName AS Lager," +
                "FORMAT(SUM(tWarenLagerEingang.fAnzahl) - SUM(ISNULL(Warenausgang.fAnzahl, 0.0)),'#,0') AS Bestand, " + addWarengruppe +
                "FORMAT((SUM(tWarenLagerEingang.fAnzahl *  " + prices + "  ) -" +
                "SUM(ISNULL(Warenausgang.fAnzahl, 0.0) *   " + prices + "  )),'C') AS EKGesamt " +
                "FROM    dbo.tWarenLagerEingang " +
                "JOIN dbo.tArtikel ON tWarenLagerEingang.kArtikel = tArtikel.kArtikel " +
                "JOIN dbo.tSpracheUsed ON nStandard = 1 " +
                "JOIN dbo.tArtikelBeschreibung ON tArtikel.kArtikel = tArtikelBeschreibung.kArtikel AND tSpracheUsed.kSprache = tArtikelBeschreibung.kSprache AND tArtikelBeschreibung.kPlattform = 1 " +
                "JOIN dbo.tWarenLagerPlatz ON tWarenLagerEingang.kWarenLagerPlatz = tWarenLagerPlatz.kWarenLagerPlatz " +
                "JOIN dbo.tWarenLager ON tWarenLagerPlatz.kWarenLager = tWarenLager.kWarenLager " +
                "LEFT JOIN tWarengruppe ON tArtikel.kWarengruppe = tWarengruppe.kWarengruppe " +
                "LEFT JOIN (" +
                "SELECT SUM(ISNULL(tWarenLagerAusgang.fAnzahl, 0.0)) AS fAnzahl," +
                "tWarenLagerAusgang.kWarenLagerEingang " +
                "FROM    dbo.tWarenLagerAusgang " +
                "WHERE ISNULL(tWarenLagerAusgang.dErstellt, GETDATE()) < @Stichtag " +
                "GROUP BY tWarenLagerAusgang.kWarenLagerEingang " +
                ") AS Warenausgang ON tWarenLagerEingang.kWarenLagerEingang = Warenausgang.kWarenLagerEingang " +
                "WHERE tWarenLagerEingang.dErstellt < @Stichtag " + addWarengruppeWhere + addWarehouseWhere +
                "GROUP BY " + addKWarengruppe +
                "tWarenLager.cName";
            }

            return mainQuery;
        }



        /// <summary>
        /// Gibt anhand der externen Auftragsnummer die Sendungsnummer, den Logistiker, die Tracking-URL und
        /// das Versanddatum des Auftrags zurück.
        /// </summary>
        public static string GetShippingInfoWithExtNumber(string externeAuftragsnummer)
        {
            // Walks from the external order number to the order, then its delivery note, the
            // shipment's method and the method's tracking template, carrier name and carrier code.
            // Each SELECT @var = ... keeps the value from the last row it reads, so an order with
            // several delivery notes uses just one of them. If any step finds nothing, the
            // variables stay NULL and the final SELECT returns no rows.
            return " DECLARE @kAuftrag VARCHAR(100)" +
            " DECLARE @kVersandart VARCHAR(100)" +
            " DECLARE @kLieferschein VARCHAR(100)" +
            " DECLARE @cTrackingNumber VARCHAR(255)" +
            " DECLARE @cTrackingURL VARCHAR(255)" +
            " DECLARE @cAmazonCarrierCode VARCHAR(255)" +
            " DECLARE @cShipper VARCHAR(255)" +
            " DECLARE @dShippingDate DATETIME" +

            " SELECT @kAuftrag = kAuftrag FROM Verkauf.tAuftrag WHERE cExterneAuftragsnummer = '" + EscapeSqlString(externeAuftragsnummer) + "'" +

            " SELECT @kLieferschein = kLieferschein FROM tLieferschein WHERE kBestellung = @kAuftrag" +

            " SELECT @kVersandart= kVersandArt FROM tVersand WHERE kLieferschein = @kLieferschein" +

            " SELECT @cTrackingURL = cTrackingUrlTemplate, @cShipper = cName, @cAmazonCarrierCode = cAmazonCarrierCode " +
            " from tVersandart WHERE tVersandart.kVersandArt = @kVersandart" +

            " SELECT " +
            "  cIdentCode AS Trackingnumber," +
            "  cLogistiker AS Logistiker," +
            "  cShipmentId AS ShipmentId," +
            "  dErstellt AS ShippingDate," +
            "  @cTrackingURL AS TrackingURL," +
            "  @cShipper AS Shipper," +
            "  @cAmazonCarrierCode AS AmazonCarrierCode" +
            " FROM tVersand WHERE kLieferschein = @kLieferschein";

        }

        public static string GetNextArticleNumberFromDB(string kFirma)
        {
            return "DECLARE @NeueNummer VARCHAR(30) EXEC [spGetNextNummer] @cName = 'Artikel', @kFirma = " + kFirma + ", @nNoUpdate = 1,  @cNeueNummer = @NeueNummer OUTPUT";

        }

        /// <summary>
        /// Same filter as GetCategorieList (language 1, active only) but without the parent key.
        /// </summary>
        public static string GetCategories()
        {
            return " SELECT tKategorieSprache.kKategorie, cName FROM tKategorieSprache " +
              "  JOIN tkategorie ON tkategorie.kKategorie = tKategorieSprache.kKategorie" +
              "  WHERE tKategorieSprache.kSprache =1 AND tKategorie.cAktiv ='Y' ";
        }

        /// <summary>
        /// The platform name is used for both cName and cID, with nInet 1, no currency and nTyp 10.
        /// The WHERE NOT EXISTS makes the insert a no-op when a platform with that exact name
        /// already exists, so repeated calls add at most one row.
        /// </summary>
        public static string AddPlatform(string PlatformName)
        {

            return " INSERT INTO tPlattform (cName,cID,nInet,cWaehrung,nTyp)" +
              "  SELECT '" + EscapeSqlString(PlatformName) + "', '" + EscapeSqlString(PlatformName) + "',1,NULL,10" +
              "  WHERE NOT EXISTS (" +
              "      SELECT * FROM tPlattform WHERE cName = '" + EscapeSqlString(PlatformName) + "'" +
              "  ); ";
        }

        /// <summary>
        /// Moves one order to another platform by key; no recalculation procedure runs after it,
        /// unlike the payment and shipping-cost updates.
        /// </summary>
        public static string ChangePlatform(int kPlatform, int kAuftrag)
        {


            return " UPDATE Verkauf.tAuftrag" +
              "  SET kPlattform = " + kPlatform + " WHERE kAuftrag = " + kAuftrag;
        }

        public static string GetLagerbestandVerfuegbar()
        {
            // The LEFT JOIN keeps stock rows with no matching article, and those rows come back
            // with a NULL article number.
            return "SELECT cArtNr, fVerfuegbar FROM tlagerbestand LEFT JOIN tArtikel ON tArtikel.kArtikel = tlagerbestand.kArtikel";
        }

        public static string GetArtikelList()
        {
            // Active articles with the net sale price rounded to two decimals and the name in
            // language 1 for platform 1, sorted by article number.
            return " SELECT tArtikel.kArtikel AS kArtikel, cArtNr, CAST(fVKNetto AS DECIMAL(24, 2)) AS fVKNetto, tArtikelBeschreibung.cName FROM tArtikel" +
              "  JOIN tArtikelBeschreibung ON tArtikelBeschreibung.kArtikel = tArtikel.kArtikel AND tArtikelBeschreibung.kSprache =1 AND kPlattform =1" +
              "  WHERE tArtikel.cAktiv ='Y' ORDER BY tArtikel.cArtNr";
        }




        /// <summary>
        /// Returns one pivoted row per article with a price column per selected platform, filled
        /// from marketplace offers and from eBay listings. platformIds must not be null, because
        /// Select would throw.
        /// </summary>
        public static string GetSalesPrices(List<int> platformIds, string articleNumber)
        {

            // Writes one INSERT per platform ID into the table variable; e.g. IDs 3 and 5 give two
            // INSERT lines. Duplicate IDs are inserted twice and then appear twice in the IN list.
            string platformInsert = string.Join("", platformIds.Select(id => $"INSERT INTO @nPlattformTmp VALUES ({id});\n"));

            // Escaped twice because the number sits inside a literal (''…'') that is itself inside
            // the @sql string literal. A quote in the number becomes four quotes, which the outer
            // literal turns into two and the dynamic statement turns back into one.
            string escapedArticleNumber = EscapeSqlString(EscapeSqlString(articleNumber));

            // Builds a comma list of IDs and a QUOTENAME'd column list of platform names, then
            // runs a PIVOT through sp_executesql. The eBay half keeps one row per SKU with
            // ROW_NUMBER, limited to the shown listing filters, and labels it 'ebay.de'. PIVOT
            // drops rows whose cName is not among the columns, so eBay prices appear only if a
            // selected platform is named exactly that.
            string platformQuery = $@"
                DECLARE @columns NVARCHAR(MAX), @sql NVARCHAR(MAX);

                -- Create a table variable to store the values
                DECLARE @nPlattformTmp TABLE (id INT);
                -- Insert the values into the table variable
                {platformInsert}
                -- Transform the IDs into a comma separated string
                DECLARE @nPlattformList NVARCHAR(MAX);
                SELECT @nPlattformList = COALESCE(@nPlattformList + ',', '') + CAST(id AS NVARCHAR)
                FROM @nPlattformTmp;

                -- Get the list of unique platforms and transform it into a string of column definitions for the PIVOT operation
                SELECT @columns = COALESCE(@columns + ', ', '') + QUOTENAME(cName)
                FROM (SELECT DISTINCT cName FROM tPlattform WHERE nPlattform IN (SELECT id FROM @nPlattformTmp)) AS x;

                -- Create the dynamic SQL query
                SET @sql = '
                    SELECT *
                    FROM (
                        SELECT a.cSellerSKU AS Artikelnummer, p.cName, CAST(a.fPrice AS DECIMAL(10, 2)) AS fPrice,
                               (SELECT cName FROM tArtikelBeschreibung be JOIN tArtikel art ON art.kArtikel = be.kArtikel WHERE art.cArtNr = a.cSellerSKU AND kPlattform = 1) AS Artikelname
                        FROM dbo.pf_amazon_angebot AS a
                        JOIN tPlattform AS p ON a.nPlattform = p.nPlattform
                        JOIN tArtikel ON tArtikel.cArtNr = a.cSellerSKU
                        WHERE a.cSellerSKU = ''{escapedArticleNumber}'' AND p.nPlattform IN (' + @nPlattformList + ') AND tArtikel.cAktiv = ''Y''
        
                        UNION ALL
        
                        SELECT e.SKU AS Artikelnummer, ''ebay.de'' AS cName, CAST(e.StartPrice AS DECIMAL(10, 2)) AS StartPrice,
                               (SELECT cName FROM tArtikelBeschreibung be JOIN tArtikel art ON art.kArtikel = be.kArtikel WHERE art.cArtNr = e.SKU AND kPlattform = 1) AS Artikelname
                        FROM (
                            SELECT *, ROW_NUMBER() OVER (PARTITION BY SKU ORDER BY SKU) as rn
                            FROM dbo.ebay_item
                            WHERE SKU = ''{escapedArticleNumber}'' AND Type =''L'' AND Status = 3 AND ListingDuration = ''GTC'' AND SiteID = 77
                        ) AS e
                        JOIN tArtikel ON tArtikel.cArtNr = e.SKU
                        WHERE e.rn = 1 AND tArtikel.cAktiv = ''Y''
                    ) AS SourceTable
                    PIVOT
                    (
                        MAX(fPrice)
                        FOR cName IN (' + @columns + ')
                    ) AS PivotTable;';
     
                -- Execute the dynamic SQL query
                EXEC sp_executesql @sql;";

            // An article number of "0" means all articles: both SKU comparisons are replaced with
            // 1=1. This works because "0" is unchanged by escaping, so the search text equals what
            // was inserted. The first Replace must run first, or the shorter "SKU = ''0''" pattern
            // would also match the marketplace comparison and leave a dangling "a." prefix.
            if (articleNumber == "0")
            {
                platformQuery = platformQuery.Replace("a.cSellerSKU = ''" + articleNumber + "''", "1=1");
                platformQuery = platformQuery.Replace("SKU = ''" + articleNumber + "''", "1=1");
            }

            return platformQuery;
        }


        /// <summary>
        /// Matches the order number exactly and returns delivery address fields, e-mail and
        /// currency. The LEFT JOIN keeps the order when no tBestellung row exists, in which case
        /// Currency is NULL. The delivery country ISO code is returned twice under two aliases.
        /// </summary>
        public static string GetBestellung2API(string Bestellnummer)
        {

            return " SELECT AB.cLieferadresseLandIso AS pickupDelivery, " +
              " BE.cWaehrung AS Currency, " +
              " AB.cLieferadresseMail AS EMail, " +
              " AB.kBestellung AS kBestellung, " +
              " AB.cLieferadresseFirma AS Firma, " +
              " AB.cLieferadresseVorname AS Vorname, " +
              " AB.cLieferadresseNachname AS Nachname, " +
              " AB.cLieferadresseStrasse AS Strasse, " +
              " AB.cLieferadressePlz AS PLZ, " +
              " AB.cLieferadresseOrt AS Ort, " +
              " AB.cLieferadresseLandIso AS LandISO, " +
              " AB.cLieferadresseTelefon AS Telefon " +
              " FROM Kunde.lvAuftraege AB " +
              " LEFT JOIN tBestellung BE ON AB.kBestellung = BE.kBestellung " +
              " WHERE AB.cAuftragsnummer = '" + EscapeSqlString(Bestellnummer) + "'";



        }

        /// <summary>
        /// Like GetBestellPos, but cArtNr is replaced by the supplier's article number and only
        /// positions whose article is listed by the supplier with the fixed ID in the WHERE clause
        /// are returned.
        /// </summary>
        public static string GetBestellPosOfLiefPD555671(string kBestellung)
        {
            return "SELECT POS.tArtikel_kArtikel, POS.cString, tliefartikel.cLiefArtNr AS cArtNr,POS.fVKNetto, POS.fMwSt, POS.nAnzahl, POS.fRabatt, POS.fVKPreis " +
                "FROM tbestellpos POS " +
                "JOIN tliefartikel ON tliefartikel.tArtikel_kArtikel = POS.tArtikel_kArtikel " +
                "JOIN tLieferant ON tliefartikel.tLieferant_kLieferant = tlieferant.kLieferant " +
                "WHERE POS.tBestellung_kBestellung = '" + EscapeSqlString(kBestellung) + "' " +
                " AND tlieferant.cLieferantID ='PD-555671'";
        }



        /// <summary>
        /// Returns the fully delivered flag for the order number, one row per matching order.
        /// </summary>
        public static string OrderShipped(string cOrderNumber)
        {

            return "SELECT nKomplettAusgeliefert from tBestellung Where tBestellung.cBestellNr ='" + EscapeSqlString(cOrderNumber) + "'";
        }

        /// <summary>
        /// One row per shipment of the order. Inner joins drop shipments without a delivery note or
        /// a known shipping method, and an order with several shipments returns several ident
        /// codes.
        /// </summary>
        public static string GetTrackingNumber(string cOrderNumber)
        {
            return
            "SELECT " +
                "tVersand.cIdentCode " +
            "FROM dbo.tBestellung " +
            "JOIN dbo.tLieferschein ON tLieferschein.kBestellung = tBestellung.kBestellung " +
            "JOIN dbo.tVersand ON tVersand.kLieferschein = tLieferschein.kLieferschein " +
            "JOIN dbo.tversandart ON tversandart.kVersandArt = tVersand.kVersandArt " +
            "WHERE tBestellung.cBestellNr = '" + EscapeSqlString(cOrderNumber) + "'";

        }

        /// <summary>
        /// Uses the same joins as GetTrackingNumber but returns the delivery note key, so each
        /// shipment yields one row and a note with several shipments repeats its key.
        /// </summary>
        public static string GetKeyLieferschein(string cOrderNumber)
        {
            return
            "SELECT " +
                "tVersand.kLieferschein " +
            "FROM dbo.tBestellung " +
            "JOIN dbo.tLieferschein ON tLieferschein.kBestellung = tBestellung.kBestellung " +
            "JOIN dbo.tVersand ON tVersand.kLieferschein = tLieferschein.kLieferschein " +
            "JOIN dbo.tversandart ON tversandart.kVersandArt = tVersand.kVersandArt " +
            "WHERE tBestellung.cBestellNr = '" + EscapeSqlString(cOrderNumber) + "'";
        }

        /// <summary>
        /// Builds a payment script. The date is formatted dd.MM.yyyy HH:mm:ss and converted with
        /// style 104. The amount uses invariant culture, so 12.5m is written 12.5 with a dot,
        /// whatever the client culture. The user is fixed to 1, the advance-payment flag to 0, and
        /// the order key goes into kBestellung. After the insert, the order's key figures are
        /// recalculated through Verkauf.spAuftragEckdatenBerechnen, which takes a table-type
        /// parameter holding the order key.
        /// </summary>
        public static string SetPayment(DateTime date, string name, decimal betrag, string externeTransaktionsID, int kZahlung, int kAuftrag, int kZahlungsart)
        {
            // The key passed in is handed to spGetAndUpdatePK as an output parameter and returned
            // as the first result set (select @p2). The INSERT then runs as parameterised dynamic
            // SQL taking the @-variables set above.
            return
            " DECLARE @date DATETIME" +

            " DECLARE @name NVARCHAR(255)" +
            " DECLARE @Anzahlung INT" +
            " DECLARE @Betrag DECIMAL(18,2)" +
            " DECLARE @ExternTransactionId NVARCHAR(255)" +
            " DECLARE @ZahlungsKey INT" +
            " DECLARE @kAuftrag INT" +
            " DECLARE @Benutzer INT" +
            " DECLARE @Zahlungsart INT" +
            " SET @date = CONVERT(DATETIME, '" + date.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "', 104);" +

            " SET @name ='" + EscapeSqlString(name) + "'" +
            " SET @Anzahlung =0" +
            " SET @Betrag =" + betrag.ToString(CultureInfo.InvariantCulture) + "" +
            " SET @ExternTransactionId ='" + EscapeSqlString(externeTransaktionsID) + "' " +
            " SET @ZahlungsKey =" + kZahlung.ToString() + " " +
            " SET @kAuftrag = " + kAuftrag + " " +
            " SET @Benutzer = 1" +
            " SET @Zahlungsart = " + kZahlungsart +

            " declare @p2 int" +
            " set @p2=@ZahlungsKey" +
            " exec dbo.spGetAndUpdatePK @cName='tZahlung',@kId=@p2 output" +
            " select @p2" +

            " exec sp_executesql N'INSERT INTO [dbo].[tZahlung] ([cName], [nAnzahlung], [fBetrag], [dDatum], [cHinweis]," +
            " [nKeinExport], [cSKRManuell], [cExternalTransactionId], [nZuweisungstyp], [nZahlungstyp], [cZuweisungsinfo]," +
            " [nZuweisungswertung], [kZahlung], [kZahlungsabgleichUmsatz], [kRechnung], [kBestellung], [kGutschrift]," +
            " [kEingangsrechnung], [kBenutzer], [kZahlungsart])" +
            " VALUES (@cName, @nAnzahlung, @fBetrag, @dDatum, @cHinweis," +
            " @nKeinExport, @cSKRManuell, @cExternalTransactionId, @nZuweisungstyp, @nZahlungstyp, @cZuweisungsinfo," +
            " @nZuweisungswertung, @kZahlung, @kZahlungsabgleichUmsatz, @kRechnung, @kBestellung, @kGutschrift," +
            " @kEingangsrechnung, @kBenutzer, @kZahlungsart);" +
            "', N'@cName nvarchar(255),@nAnzahlung int,@fBetrag decimal(18,2),@dDatum datetime,@cHinweis nvarchar(2000)," +
            " @nKeinExport int,@cSKRManuell nvarchar(255),@cExternalTransactionId nvarchar(255),@nZuweisungstyp tinyint," +
            " @nZahlungstyp tinyint,@cZuweisungsinfo nvarchar(1000),@nZuweisungswertung int,@kZahlung int," +
            " @kZahlungsabgleichUmsatz int,@kRechnung int,@kBestellung int,@kGutschrift int,@kEingangsrechnung int," +
            " @kBenutzer int,@kZahlungsart int', @cName = @name, @nAnzahlung = @Anzahlung, @fBetrag = @Betrag, @dDatum = @date," +
            " @cHinweis = NULL, @nKeinExport = 0, @cSKRManuell = NULL, @cExternalTransactionId = @ExternTransactionId, @nZuweisungstyp = 0," +
            " @nZahlungstyp = 0, @cZuweisungsinfo = NULL, @nZuweisungswertung = 0, @kZahlung = @ZahlungsKey, @kZahlungsabgleichUmsatz = NULL, @kRechnung = NULL," +
            " @kBestellung = @kAuftrag, @kGutschrift = NULL, @kEingangsrechnung = NULL, @kBenutzer = @Benutzer, @kZahlungsart = @Zahlungsart" +

            " declare @auftrag Verkauf.TYPE_spAuftragEckdatenBerechnen" +

            " insert into @auftrag values(@kAuftrag)" +

            " exec Verkauf.spAuftragEckdatenBerechnen @auftrag";
        }

        /// <summary>
        /// Changes the order's payment method and then runs the same recalculation procedure with
        /// the order key in a table-type variable, so the stored order figures are updated in the
        /// same batch.
        /// </summary>
        public static string UpdateAuftragsZahlungsart(int kAuftrag, int kZahlungsart)
        {
            return " UPDATE Verkauf.tAuftrag SET kZahlungsart =" + kZahlungsart + " WHERE kAuftrag = " + kAuftrag + " declare @auftrag Verkauf.TYPE_spAuftragEckdatenBerechnen insert into @auftrag values(" + kAuftrag + ") exec Verkauf.spAuftragEckdatenBerechnen @auftrag";
        }

        /// <summary>
        /// Sets the net price of every position of the order with nType 2 to fBetrag, written with
        /// invariant culture, then recalculates the order. An order with no such position is left
        /// unchanged apart from the recalculation.
        /// </summary>
        public static string SetVersandkosten(int kAuftrag, decimal fBetrag)
        {
            return " DECLARE @kAuftrag INT " +
            " SET @kAuftrag = " + kAuftrag + " UPDATE Verkauf.tAuftragPosition " +
            " SET fVkNetto = " + fBetrag.ToString(CultureInfo.InvariantCulture) + " WHERE kAuftrag = @kAuftrag AND nType = 2" +

            " declare @auftrag Verkauf.TYPE_spAuftragEckdatenBerechnen" +

            " insert into @auftrag values(@kAuftrag)" +

            " exec Verkauf.spAuftragEckdatenBerechnen @auftrag";

        }

        public static string GetLastPaymentKey()
        {
            // Returns the highest payment key, or no row if the table is empty.
            return "SELECT TOP 1 kZahlung FROM tZahlung ORDER BY kZahlung DESC;";
        }

        /// <summary>
        /// Exact match on the external order number, excluding orders whose nStorno is 1; several
        /// non-cancelled orders with the same number give several rows.
        /// </summary>
        public static string GetOrderByExtOrderNum(string externOrderNumber)
        {
            return "SELECT kAuftrag FROM Verkauf.tAuftrag WHERE cExterneAuftragsnummer ='" + EscapeSqlString(externOrderNumber) + "' AND nStorno !=1";
        }

        public static string GetShippingMethodKey(string shippingMethod)
        {
            // Substring match, so a short name such as "DHL" can return several shipping methods,
            // and the caller has to pick one.
            return "SELECT kVersandArt, cName FROM tversandart WHERE cName like '%" + EscapeSqlString(shippingMethod) + "%'";
        }

        public static string GetFirstCompanyKey()
        {
            // TOP(1) without ORDER BY gives no defined order, so with several companies the
            // returned key depends on the server's plan.
            return "SELECT TOP(1) kFirma FROM tfirma";
        }

        public static string GetPaymentMethods()
        {
            return "SELECT kZahlungsart, cName FROM tZahlungsart";
        }

        /// <summary>
        /// Substring match on the payment method name, so several methods can match one search
        /// text.
        /// </summary>
        public static string GetPaymentMethod(string MethodName)
        {
            return "SELECT kZahlungsart , cName FROM tZahlungsart WHERE cName like '%" + EscapeSqlString(MethodName) + "%'";

        }

        /// <summary>
        /// The WHERE clause filters only by article, so every description row of the article, for
        /// every language and platform, gets the same text.
        /// </summary>
        public static string UpdateArtikelBeschreibung(int kArtikel, string cBeschreibung)
        {
            return "Update tArtikelBeschreibung SET cBeschreibung = '" + EscapeSqlString(cBeschreibung) + "' WHERE kArtikel = " + kArtikel;
        }


        /// <summary>
        /// Like UpdateArtikelBeschreibung, this overwrites the short description in every
        /// description row of the article.
        /// </summary>
        public static string UpdateArtikelKurzBeschreibung(int kArtikel, string cKurzBeschreibung)
        {
            return "Update tArtikelBeschreibung SET cKurzBeschreibung = '" + EscapeSqlString(cKurzBeschreibung) + "' WHERE kArtikel = " + kArtikel;
        }

        /// <summary>
        /// Returns one row per description row of the article, so several languages or platforms
        /// give several rows.
        /// </summary>
        public static string GetArtikelbeschreibung(int kArtikel)
        {
            return "SELECT cBeschreibung, cKurzbeschreibung FROM tArtikelBeschreibung WHERE kArtikel = " + kArtikel.ToString();
        }

        /// <summary>
        /// LIKE without added wildcards needs a whole-name match, but % or _ in the name act as
        /// wildcards. Several articles can share a name.
        /// </summary>
        public static string GetArtikelByName(string cName)
        {
            return "SELECT kArtikel FROM tArtikelBeschreibung WHERE cName like '" + EscapeSqlString(cName) + "'";
        }

        /// <summary>
        /// Same LIKE rule as the name lookup, applied to the article number.
        /// </summary>
        public static string GetArtikelByArtNr(string cArtNr)
        {
            return "SELECT kArtikel FROM tArtikel WHERE cArtNr like '" + EscapeSqlString(cArtNr) + "'";
        }

        public static string UpdateExterneOrderNumber(int kAuftrag, string cExternOrderNumber, DateTime externDate)
        {
            // The external date keeps its time of day via style 104. The int key is written in
            // quotes and SQL Server converts it back for the comparison.
            return " DECLARE @date DATETIME SET @date = CONVERT(DATETIME, '" + externDate.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "', 104) UPDATE Verkauf.tAuftrag SET cExterneAuftragsnummer ='" + EscapeSqlString(cExternOrderNumber) + "' , dExternesErstelldatum = @date WHERE kAuftrag = '" + kAuftrag.ToString() + "'";
        }


        /// <summary>
        /// Reports invoices created in the range, grouped by VAT rate. Net = price × (1 − rate/100)
        /// × qty, and tax = the rounded gross sum minus the rounded net sum. Example: net 10.00,
        /// gross 11.90, 10 % discount, qty 2 give net 18.00, gross 21.42 and tax 3.42. Amounts are
        /// formatted in German number style. Positions with a net price of 0 are dropped inside the
        /// LEFT JOIN, so invoices with only such positions form a group with a NULL rate.
        /// </summary>
        public static string GetOSS_Sales(DateTime dtStart, DateTime dtEnd, int kFirma = -1, int kPlattform = -1)
        {
            string filterFirma = "";
            string filterPlatform = "";

            if (kFirma > 0)
            {
                filterFirma = " AND tBestellung.kFirma = " + kFirma + " ";
            }
            if (kPlattform > 0)
            {
                filterPlatform = " AND tBestellung.nPlatform = " + kPlattform + " ";
            }

            return "SELECT (SELECT DISTINCT TOP(1) MIN(dbo.tlieferadresse.cISO) FROM tlieferadresse WHERE min(tBestellung.kLieferAdresse) = tlieferadresse.kLieferAdresse) AS LieferLandISO, " +
                " MIN(tBestellung.cVersandlandISO) AS VersandlandISO," +
                "FORMAT((tbestellpos.fMwSt), 'N', 'de-de') AS USt," +
        "FORMAT(ROUND(sum((tbestellpos.fVKNetto * (1 - (tbestellpos.fRabatt / 100))) * tbestellpos.nAnzahl), 2), 'N', 'de-de') AS BetragNetto, FORMAT((ROUND(sum((tbestellpos.fVKPreis * (1 - (tbestellpos.fRabatt / 100))) * tbestellpos.nAnzahl), 2)) " +
        " - ROUND(sum((tbestellpos.fVKNetto * (1 - (tbestellpos.fRabatt / 100))) * tbestellpos.nAnzahl), 2), 'N', 'de-de') AS Steuerbetrag" +
        "                 FROM tRechnung LEFT JOIN tBestellung ON tRechnung.tBestellung_kBestellung = tBestellung.kBestellung LEFT JOIN tbestellpos ON tbestellpos.tBestellung_kBestellung = tBestellung.kBestellung " +
        " AND tbestellpos.fVKNetto != 0 LEFT JOIN trechnungsadresse ON trechnungsadresse.kRechnungsAdresse = tBestellung.kRechnungsAdresse LEFT JOIN tKunde ON tRechnung.tKunde_kKunde = tKunde.kKunde " +
                "                WHERE(tRechnung.dErstellt >= " +
                " CONVERT(DATETIME,'" + dtStart.ToString("dd.MM.yyyy") + "', 104) AND tRechnung.dErstellt < " +
                " DATEADD(day, 1,CONVERT(DATETIME,'" + dtEnd.ToString("dd.MM.yyyy") + "', 104)))" + filterFirma + filterPlatform +
            "GROUP BY tbestellpos.fMwSt";
        }

        public static string GetPaymentType()
        {
            // Returns every column of tZahlungsart, unlike GetPaymentMethods, which selects only
            // key and name.
            return "SELECT * FROM tZahlungsart";
        }
    }




}
