using System.Linq;
using Lorrefen.Frontdesk.Sales;
using Lorrefen.Stubs.LorrefenApi;
using Newtonsoft.Json.Linq;
using Travelport.Smartpoint.Helpers.Core;
using Travelport.TravelData.Factory;
using Xunit;

namespace Lorrefen.Tests
{
    /// <summary>#FDHMPR: the host's HMPR pages read, posted as events and summed up.</summary>
    public class SalesReportTests
    {
        private const string LiveKey = "lf_harbourline_live_7c41";
        private const string InactiveKey = "lf_harbourline_old_19aa";
        private const string ReportPath = "/api/v1/plugin/sales-report";

        [Fact]
        public void ReportOverTwoPagesPostsEveryEventAndSumsUpTheServersCounts()
        {
            using (ApiServer server = TestHost.StartApi("Report/accounts.json"))
            {
                GalileoDesktopFactory host = TestHost.LoadSession("Report/session.json");
                TestHost.StoreKey(server.BaseUrl, "3XK1", LiveKey);

                string text = SalesReportService.RunFromCommand("/17DEC26");

                Assert.Equal("Lorrefen sales report 2026-12-17: 4 line(s), 3 matched, 1 unmatched, 1 void(s), "
                    + "1 exchange(s), 1 refund(s), 1 ticket(s) without HMPR.", text);
                Assert.Equal(new[] { "HMPR/17DEC26", "MD" }, host.Entries);

                JObject body = (JObject)server.Requests().Single(r => (string)r["path"] == ReportPath)["body"];
                Assert.Equal("3XK1", (string)body["pcc"]);
                Assert.Equal("2026-12-17", (string)body["report_date"]);
                Assert.Equal("GBP", (string)body["currency"]);
                JArray events = (JArray)body["events"];
                Assert.Equal(new[] { "SALE", "VOID", "EXCHANGE", "REFUND" }, events.Select(e => (string)e["kind"]));
                Assert.Equal("1259876543210", (string)events[2]["ticket_number"]);
                Assert.Equal("W2HBXT", (string)events[2]["record_locator"]);
                Assert.Equal("VANDERMEULEN/ANNELIE", (string)events[2]["passenger_name"]);
                Assert.Equal("BA", (string)events[2]["carrier"]);
                Assert.Equal("OKAFOR/ADA MRS", (string)events[3]["passenger_name"]);
                Assert.Equal(new[] { -800.00, -96.40, -896.40 }, new[] { (double)events[3]["fare"], (double)events[3]["taxes"], (double)events[3]["total"] });
            }
        }

        [Fact]
        public void ReportAgainReplacesAndEmptyDayNotSignedInAndRefusalTakeTheirOwnTexts()
        {
            using (ApiServer server = TestHost.StartApi("Report/accounts.json"))
            {
                TestHost.LoadSession("Report/session.json");
                TestHost.StoreKey(server.BaseUrl, "3XK1", LiveKey);

                Assert.DoesNotContain("replaced", SalesReportService.RunFromCommand("/17DEC26"));
                Assert.EndsWith("1 ticket(s) without HMPR — replaced the earlier report.", SalesReportService.RunFromCommand("17DEC26"));

                Assert.Equal("Lorrefen sales report 2026-12-18: no ticket lines in HMPR/18DEC26.", SalesReportService.RunFromCommand("/18DEC26"));
                Assert.Equal(2, server.Requests().Count(r => (string)r["path"] == ReportPath));

                TestHost.StoreKey(server.BaseUrl, "3XK1", InactiveKey);
                TestHost.PointPluginAt(server.BaseUrl);
                Assert.Equal("Lorrefen sales report 2026-12-17: POST FAILED — This API key has been deactivated.",
                    SalesReportService.RunFromCommand("/17DEC26"));

                HostSession.Load(new JObject { ["SignedIn"] = false });
                Assert.Equal("Lorrefen sales report: no Galileo desktop factory — not signed in?", SalesReportService.RunFromCommand("/17DEC26"));
            }
        }
    }
}
