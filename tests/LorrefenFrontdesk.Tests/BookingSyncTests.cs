using System.Linq;
using Lorrefen.Frontdesk.Sales;
using Lorrefen.Stubs.LorrefenApi;
using Lorrefen.TravMis.Common;
using Newtonsoft.Json.Linq;
using Travelport.TravelData.Factory;
using Xunit;

namespace Lorrefen.Tests
{
    /// <summary>
    /// Re-verify (#FDSYNC): the pnr-sync payload of the open booking, posted to the server, and
    /// the server's answer. The sign-in step before it needs the WPF key dialog and is not run.
    /// </summary>
    public class BookingSyncTests
    {
        [Fact]
        public void OpenBookingIsSyncedAndTheAnswerSaysWhatChanged()
        {
            using (ApiServer server = TestHost.StartApi("Sales/accounts.json"))
            {
                GalileoDesktopFactory host = TestHost.LoadSession("Sales/session.json");
                TestHost.StoreKey(server.BaseUrl, "3XK1", "key-harbour");

                JObject body = new BookingSyncService().BuildPnrSyncPayload(Helper.GetBookingFile());

                Assert.Equal("SYN001", (string)body["record_locator"]);
                Assert.Equal(new[] { "3XK1", "ZZA", "ZA", "3XK1", "2026-11-20" },
                    new[] { "pcc", "agent_sign", "gds_created_by_sign", "gds_owning_pcc", "gds_creation_date" }.Select(k => (string)body[k]));
                Assert.Equal(new[] { "1 LHR-JFK BA117 Y HK 2026-12-10T08:30:00", "2 JFK-LHR BA178 Y HK 2026-12-20T19:00:00" },
                    body["segments"].Select(s => s["segment_order"] + " " + s["origin"] + "-" + s["destination"] + " " + s["carrier"] + s["flight_number"]
                        + " " + s["class"] + " " + s["status"] + " " + s["departure_date"]));
                Assert.Equal("2026-12-10T08:30:00", (string)body["departure_date"]);
                Assert.Equal(new[] { "SMITH/JOHN MR|ADT|True", "SMITH/EMMA|CHD|" },
                    body["passengers"].Select(p => p["passenger_name"] + "|" + p["passenger_type"] + "|" + p["is_lead"]));
                Assert.Equal(new JObject { ["contact_name"] = "JOHN SMITH", ["email"] = "john.smith@example.com" }, body["contact"]);
                JObject ticket = (JObject)body["tickets"][0];
                Assert.Equal(new[] { "1252345678901", "1252345678902" }, body["tickets"].Select(t => (string)t["ticket_number"]));
                Assert.Equal(new[] { "SMITH/JOHN MR", "125", "BA", "USD", "GBP", "2026-11-21", "ISSUED", "YLOWGB" },
                    new[] { "passenger_name", "airline_code", "plating_carrier", "fare_currency", "equiv_fare_currency", "issue_date", "status", "fare_basis" }.Select(k => (string)ticket[k]));
                Assert.Equal(new[] { 500.0, 120.5, 520.5, 400.0 }, new[] { "fare_amount", "tax_amount", "total_amount", "equiv_fare_amount" }.Select(k => (double)ticket[k]));
                Assert.Equal(new[] { "GB", "UB" }, ticket["taxes"].Select(t => (string)t["code"]));
                Assert.Equal(new[] { 85.0, 35.5 }, ticket["taxes"].Select(t => (double)t["amount"]));
                Assert.Equal(new[] { 1, 2 }, ticket["segments"].Values<int>());
                foreach (JToken fare in body["fares"])
                {
                    Assert.Equal(new[] { 1, 2 }, fare["segments"].Values<int>());
                    JObject supplier = (JObject)fare["supplier"];
                    Assert.Equal(new[] { "AIR", "BSP", "GB", "BA", "BA", "CreditCard" },
                        new[] { "kind", "settlement", "market", "validating_carrier", "plating_carrier", "form_of_payment" }.Select(k => (string)supplier[k]));
                    Assert.Equal(new[] { "1252345678901", "1252345678902" }, supplier["ticket_numbers"].Values<string>());
                }
                Assert.Equal(2, body["fares"].Count());

                JObject first = (JObject)new SalesApiClient().SyncPnr(body, null)["data"];
                Assert.Equal("SYN001", (string)first["record_locator"]);
                Assert.Equal("CHANGED", (string)first["reverify_status"]);
                Assert.Equal(2, (int)first["segments_updated"]);
                Assert.True((bool)first["needs_client"]);
                Assert.True((bool)first["has_fees"]);

                JObject again = (JObject)new SalesApiClient().SyncPnr(body, null)["data"];
                Assert.Equal("UNCHANGED", (string)again["reverify_status"]);
                Assert.Equal(0, (int)again["segments_updated"]);
                Assert.Equal((int)first["booking_id"], (int)again["booking_id"]);

                // A split itinerary: the JL fare has no segment detail of its own and keeps to its quote's segment.
                host.RetrieveBookingFile("SPL002");
                Assert.Equal(new[] { "1|QR|QR|1572345678903", "2|JL|JL|1312345678904" },
                    new BookingSyncService().BuildPnrSyncPayload(Helper.GetBookingFile())["fares"].Select(f => string.Join(",", f["segments"])
                        + "|" + f["supplier"]["validating_carrier"] + "|" + f["supplier"]["plating_carrier"] + "|" + string.Join(",", f["supplier"]["ticket_numbers"])));
            }
        }

        [Fact]
        public void TicketExchangeRateComesFromTheHostElseFromTheFiledAmounts()
        {
            GalileoDesktopFactory host = TestHost.LoadSession("Sales/session.json");
            BookingSyncService sync = new BookingSyncService();

            JArray tickets = (JArray)sync.BuildPnrSyncPayload(Helper.GetBookingFile())["tickets"];
            Assert.Equal(0.79, (double)tickets[0]["exchange_rate"]);
            Assert.Equal(1.0, (double)tickets[1]["exchange_rate"]);
            Assert.Equal(300.0, (double)tickets[1]["equiv_fare_amount"]);

            host.Data["ExchangeRates"] = new JArray();
            tickets = (JArray)sync.BuildPnrSyncPayload(Helper.GetBookingFile())["tickets"];
            Assert.Equal(0.8, (double)tickets[0]["exchange_rate"]);
        }

        [Fact]
        public void CreatorSignOnLosesOnlyTheOwningPccPrefix()
        {
            Assert.Equal("ZA", BookingSyncService.StripPccPrefix("3XK1ZA", "3XK1"));
            Assert.Equal("ZA", BookingSyncService.StripPccPrefix(" 3xk1ZA ", "3XK1"));
            Assert.Equal("3XK1ZZA", BookingSyncService.StripPccPrefix("3XK1ZZA", "3XK1"));
            Assert.Equal("9ABCZA", BookingSyncService.StripPccPrefix("9ABCZA", "3XK1"));
            Assert.Equal("123456", BookingSyncService.StripPccPrefix("123456", "1234"));
            Assert.Equal("ZA", BookingSyncService.StripPccPrefix("ZA", ""));
        }
    }
}
