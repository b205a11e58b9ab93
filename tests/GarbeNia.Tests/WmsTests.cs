using GarbeNia.Models;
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
            Assert.Equal("Zebra Versand 2", Program.GetPrinterFromWMS(Workflow("LAGER-PC2", "2")));
            Assert.Equal("", Program.GetPrinterFromWMS(Workflow("LAGER-PC2", "1")));
        }

        [Fact]
        public void GetPrinterFromWMS_FalschesPasswort_KeinDrucker()
        {
            Assert.Equal("", Program.GetPrinterFromWMS(Workflow("LAGER-PC1", "1", "falsch")));
        }

        [Theory]
        [InlineData(null, "1", "Es fehlen Parameter zur Datenbank, prüfen Sie den Workflow")]
        [InlineData("Wawi-Pass", "eins", "UserId ist fehlerhaft")]
        public void GetPrinterFromWMS_UnvollstaendigeOptionen(string password, string userId, string message)
        {
            string printer = null;
            string output = TestUmgebung.KonsolenAusgabe(() => printer = Program.GetPrinterFromWMS(Workflow("LAGER-PC1", userId, password)));

            Assert.Equal("", printer);
            Assert.Contains(message, output);
        }
    }
}
