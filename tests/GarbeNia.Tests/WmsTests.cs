using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using GarbeNia.Models;
using GarbeNia.Services.ProfileService;
using GarbeNia.Services.SQLConnection;
using Xunit;

namespace GarbeNia.Tests
{
    public sealed class JtlSqlFixture : StandIn
    {
        public JtlSqlFixture() : base("JtlSqlServer", "jtl", "Wawi-Pass", "seed.sql")
        {
        }
    }

    public class WmsTests : IClassFixture<JtlSqlFixture>
    {
        private readonly JtlSqlFixture fixture;

        public WmsTests(JtlSqlFixture fixture)
        {
            TestUmgebung.Bereit();
            this.fixture = fixture;
        }

        /// <summary>
        /// Server uses the host,port form of SQL Server addresses. userId stays a string so a
        /// non-numeric value can be tried.
        /// </summary>
        private Options Workflow(string workstation, string userId, string password = "Wawi-Pass")
        {
            return new Options
            {
                UseWmsVersion = "true",
                JtlServer = $"127.0.0.1,{fixture.Port}",
                JtlDatabase = "eazybusiness",
                JtlDatabaseUser = "jtl",
                JtlDatabasePass = password,
                JtlUserId = userId,
                JtlWorkstationName = workstation
            };
        }

        [Fact]
        public void GetPrinterFromWMS_LiefertDruckerDerWorkstation()
        {
            // LAGER-PC1 hat für Benutzer 1 einen Versand- und einen Rechnungsdrucker
            Assert.Equal("Zebra Versand 1", Program.GetPrinterFromWMS(Workflow("lager-pc1", "1")));
            // Lower-case lager-pc1 must match as well as LAGER-PC2. User 1 on LAGER-PC2 has no
            // printer and gets an empty string.
            Assert.Equal("Zebra Versand 2", Program.GetPrinterFromWMS(Workflow("LAGER-PC2", "2")));
            Assert.Equal("", Program.GetPrinterFromWMS(Workflow("LAGER-PC2", "1")));
        }

        [Fact]
        public void GetPrinterFromWMS_FalschesPasswort_KeinDrucker()
        {
            // A failed login gives an empty string, not an exception.
            Assert.Equal("", Program.GetPrinterFromWMS(Workflow("LAGER-PC1", "1", "falsch")));
        }

        private SQLClient Verbunden()
        {
            var client = new SQLClient();
            Assert.True(client.Initialize(new Profile { Server = $"127.0.0.1,{fixture.Port}", Database = "eazybusiness", User = "jtl", Password = "Wawi-Pass" }));
            return client;
        }

        [Fact]
        public void SQLClient_ZweiteInstanz_LaesstDieErsteArbeiten()
        {
            SQLClient erster = Verbunden();
            // A second SQLClient is created and dropped, and the first must still run queries
            // afterwards.
            new SQLClient();

            DataTable printerTable = new DataTable();
            // FillDataTable takes the table by ref and reports success as a bool. Column 0 of the
            // first row holds the printer name.
            Assert.True(erster.FillDataTable(ref printerTable, SQLCommand.GetPrinter("LAGER-PC1", 1)));
            Assert.Equal("Zebra Versand 1", printerTable.Rows[0][0]);
        }

        [Fact]
        public void SQLClient_FehlerSpaeterImBatch_UndNullAlsSkalar_SindKeinErfolg()
        {
            SQLClient client = Verbunden();
            const string batch = "SELECT COUNT(*) FROM Shipping.tShippingPrinterConfiguration; INSERT INTO Shipping.tShippingPrinterConfiguration (cDruckerName) VALUES ('Neu')";

            // The COUNT succeeds but the INSERT fails in the seeded database, and the failure of a
            // later statement must make the whole call false.
            Assert.False(client.SQLQuery(batch));
            Assert.False(client.SQLQuerySecure(new SqlCommand(batch)));
            // A NULL scalar counts as failure, so only a real value gives true.
            Assert.False(client.SQLScalarSecure(new SqlCommand("SELECT NULL")));
            Assert.True(client.SQLScalarSecure(new SqlCommand("SELECT 1")));
        }

        [Fact]
        public void SQLCommand_BautGueltigeAnweisungen()
        {
            DateTime heute = DateTime.Today;
            foreach (string bericht in new[] { SQLCommand.GetArtikelSales(heute, heute, separateRabatt: true), SQLCommand.GetSales(heute, heute, separateRabatt: true), SQLCommand.GetShippingSales(heute, heute, separateRabatt: true) })
            {
                // Each report with separate discounts must have tbestellpos.fRabatt directly
                // before ORDER by.
                Assert.Contains("tbestellpos.fRabatt ORDER by", bericht);
            }

            // T-SQL rejects a semicolon between the END of an IF block and its ELSE, so the
            // generated script must not contain END; followed by ELSE.
            Assert.DoesNotMatch(@"END;\s*ELSE", SQLCommand.InsertPictureToDatabase("bild.png", "0x00", 1, 1, 1, "hash", "0x00", 1, 1, 1));
            Assert.EndsWith("WHERE kFirma = 10", SQLCommand.GetWarehouseList("10"));

            // 10000 € passen in den Betrag
            foreach (Match dezimal in Regex.Matches(SQLCommand.SetPayment(heute, "Zahlung", 10000m, "T1", 1, 1, 1), @"decimal\((\d+),(\d+)\)", RegexOptions.IgnoreCase))
            {
                // Precision minus scale is the number of digits before the decimal point, and
                // 10000 needs five. So decimal(10,4) passes with six, and decimal(8,4) fails with
                // four.
                Assert.True(int.Parse(dezimal.Groups[1].Value) - int.Parse(dezimal.Groups[2].Value) >= 5, dezimal.Value);
            }

            // Änderungsdatum unabhängig von der Kultur des Rechners
            string update = null;
            TestUmgebung.UnterKultur("en-US", () => update = SQLCommand.UpdateArtikel(1, "Y"));
            // The date must come out as yyyy-MM-ddTHH:mm:ss even under en-US, a form SQL Server
            // reads the same under any language setting.
            Assert.Matches(@"dMod = '\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}'", update);
        }

        [Theory]
        [InlineData(null, "1", "Es fehlen Parameter zur Datenbank, prüfen Sie den Workflow")]
        [InlineData("Wawi-Pass", "eins", "UserId ist fehlerhaft")]
        public void GetPrinterFromWMS_UnvollstaendigeOptionen(string password, string userId, string message)
        {
            string printer = null;
            // Output is captured because the reason appears on the console while the return value
            // is just an empty string.
            string output = TestUmgebung.KonsolenAusgabe(() => printer = Program.GetPrinterFromWMS(Workflow("LAGER-PC1", userId, password)));

            Assert.Equal("", printer);
            Assert.Contains(message, output);
        }
    }
}
