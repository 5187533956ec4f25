using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Lorrefen.Frontdesk.Bridge;
using Lorrefen.Frontdesk.Sales;
using Lorrefen.Stubs.LorrefenApi;
using Lorrefen.TravMis.Common;
using Newtonsoft.Json.Linq;
using Travelport.Smartpoint.Helpers.Core;
using Xunit;

namespace Lorrefen.Tests
{
    /// <summary>The Frontdesk page's bridge on the stand-in host and server.</summary>
    public class FrontdeskBridgeTests
    {
        private const string BookPath = "/api/v1/plugin/book-option";

        private static ApiServer Start()
        {
            ApiServer server = TestHost.StartApi("Sales/accounts.json");
            TestHost.LoadSession("Sales/session.json");
            TestHost.StoreKey(server.BaseUrl, "3XK1", "key-harbour");
            return server;
        }

        /// <summary>Posts one option of quote 88 through the bridge; its id.</summary>
        private static int Option(FrontdeskBridge bridge, string currency, double total)
        {
            JObject option = new JObject { ["currency"] = currency, ["total_fare"] = total };
            JObject request = new JObject { ["quote_id"] = 88, ["options"] = new JArray { option } };
            return (int)JObject.Parse(bridge.PushOptions(request.ToString()))["quote_option_ids"][0];
        }

        /// <summary>The request naming the option, as the page sends it.</summary>
        private static string Request(int optionId)
        {
            return new JObject { ["quote_option_id"] = optionId }.ToString();
        }

        private static JObject Call(string reply)
        {
            return JObject.Parse(reply);
        }

        private static JObject LastBookBody(ApiServer server)
        {
            return (JObject)server.Requests().Last(r => (string)r["path"] == BookPath)["body"];
        }

        [Fact]
        public void AuthInfoGivesThePageTheSignedInSession()
        {
            using (ApiServer server = Start())
            {
                FrontdeskBridge bridge = new FrontdeskBridge();
                Assert.Equal("Not signed in", (string)Call(bridge.GetAuthInfo())["error"]);

                Assert.True(PluginAuth.Instance.Login("3XK1", "ZZA"));
                JObject info = Call(bridge.GetAuthInfo());
                Assert.Equal(PluginAuth.Instance.Token, (string)info["token"]);
                Assert.Equal(server.BaseUrl, (string)info["api_url"]);
                Assert.Equal("3XK1", (string)info["pcc"]);
                Assert.Equal(7301, (int)info["entity_id"]);
                Assert.Equal("Harbour Travel", (string)info["org_name"]);
            }
        }

        [Fact]
        public void SeedCarriesTheOpenBookingItsPassengersAndItsFiledFare()
        {
            using (Start())
            {
                JObject seed = Call(new FrontdeskBridge().GetSeed());

                Assert.Equal("SYN001", (string)seed["record_locator"]);
                Assert.Equal("3XK1", (string)seed["pcc"]);
                Assert.Equal("LHR → JFK", (string)seed["journey_summary"]);
                Assert.Equal(new[] { "BA 117", "BA 178" }, seed["segments"].Select(s => (string)s["flight"]));
                Assert.Equal(new[] { 1, 1, 0 }, new[] { (int)seed["pax_mix"]["adults"], (int)seed["pax_mix"]["children"], (int)seed["pax_mix"]["infants"] });
                Assert.Equal(new[] { "SMITH/JOHN MR|ADT", "SMITH/EMMA|CHD" }, seed["passengers"].Select(p => p["name"] + "|" + p["passenger_type"]));
                Assert.Equal(new JObject { ["base"] = 700.0, ["taxes"] = 200.0, ["total"] = 900.0, ["currency"] = "GBP" }, seed["filed_fare"]);
                Assert.Equal(new[] { "120.50", "79.50" }, seed["fare_quotes"].Select(f => (string)f["taxes"]));
            }
        }

        [Fact]
        public void SeedReadsHotelRatesAndTheTicketDeadlineTheSameUnderACommaDecimalCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
                JObject pnr = new JObject
                {
                    ["ticket_time_limit"] = new DateTime(2026, 12, 5),
                    ["hotel_segments"] = new JArray { new JObject { ["nights"] = 2, ["rate_amount"] = 89.5m } }
                };

                JObject seed = SeedBuilder.BuildSeed(new CapturedItinerary { Pnr = pnr });
                Assert.Equal("2026-12-05", (string)seed["ticket_by"]);
                Assert.Equal(179.0, (double)seed["segments"][0]["cost"]);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PushOptionsPostsTheQuotesOptionsAndGivesTheirIds()
        {
            using (ApiServer server = Start())
            {
                JObject reply = Call(new FrontdeskBridge().PushOptions("{\"quote_id\":88,\"options\":[{\"currency\":\"GBP\",\"total_fare\":900.0},{\"currency\":\"EUR\",\"total_fare\":1080.0}]}"));

                Assert.Equal(88, (int)reply["quote_id"]);
                Assert.Equal(2, (int)reply["created"]);
                int[] ids = reply["quote_option_ids"].Values<int>().ToArray();
                Assert.Equal(2, ids.Distinct().Count());
                Assert.Equal("EUR", (string)new Frontdesk.Sales.SalesApiClient().GetQuoteOptionContext(ids[1])["currency"]);
            }
        }

        [Fact]
        public void PriceOnlyRepricesTheOpenBookingInTheOptionsCurrency()
        {
            using (ApiServer server = Start())
            {
                FrontdeskBridge bridge = new FrontdeskBridge();
                int id = Option(bridge, "EUR", 1080.0);

                JObject reply = Call(bridge.PriceOnly(Request(id)));

                Assert.Equal("OK", (string)reply["reprice_status"]);
                Assert.True((bool)reply["repriced"]);
                JObject sent = LastBookBody(server);
                Assert.True((bool)sent["reprice_only"]);
                Assert.Equal(1080.0, (double)sent["repriced_total"]);
                Assert.Equal(840.0, (double)sent["repriced_base"]);
                Assert.Equal(240.0, (double)sent["repriced_taxes"]);
                Assert.Equal("EUR", (string)sent["repriced_currency"]);
                Assert.Equal("2026-11-24", (string)sent["ticket_by"]);
                Assert.Null(sent["booking_data"]);
            }
        }

        [Fact]
        public void BookOptionRepricesAndBooksTheOpenBookingForItsPassengers()
        {
            using (ApiServer server = Start())
            {
                Assert.True(PluginAuth.Instance.Login("3XK1", "ZZA"));
                FrontdeskBridge bridge = new FrontdeskBridge();
                int id = Option(bridge, "GBP", 890.0);

                JObject reply = Call(bridge.BookOption(Request(id)));

                Assert.Equal("WITHIN_TOLERANCE", (string)reply["reprice_status"]);
                Assert.Equal("SYN001", (string)reply["record_locator"]);
                Assert.Equal(2, (int)reply["passengers"]);
                JObject booking = server.FindBooking("SYN001");
                Assert.Equal((int)reply["booking_id"], (int)booking["booking_id"]);
                Assert.Equal(id, (int)booking["quote_option_id"]);
                Assert.Equal(900.0, (double)booking["total"]);
                Assert.Equal(7301, (int)booking["entity_id"]);
                Assert.Equal("2026-11-24", (string)booking["ticket_by"]);
                Assert.Equal(new[] { "SMITH/JOHN MR", "SMITH/EMMA" }, booking["passengers"].Select(p => (string)p["name"]));
            }
        }

        [Fact]
        public void RunQueueSweepRunsAManualSweepEvenWithTheTimerSweepOffAndGivesItsText()
        {
            using (Start())
            {
                string text = (string)Call(new FrontdeskBridge().RunQueueSweep())["text"];

                Assert.StartsWith("Lorrefen queue sweep: 1/1 queue(s) enumerated, 1 row(s) — baseline", text);
                Assert.Contains("1 known", text);
            }
        }

        [Fact]
        public void CloseWindowRaisesOnCloseRequestedOnTheBridgesThread()
        {
            FrontdeskBridge bridge = new FrontdeskBridge();
            int raisedOn = 0;
            bridge.OnCloseRequested += () => raisedOn = Thread.CurrentThread.ManagedThreadId;

            bridge.CloseWindow();

            Assert.Equal(Thread.CurrentThread.ManagedThreadId, raisedOn);
        }

        [Fact]
        public void WithNoBookingOpenTheSeedAndTheBookingAreRefusedAndPriceOnlyKeepsTheStoredFare()
        {
            using (ApiServer server = Start())
            {
                FrontdeskBridge bridge = new FrontdeskBridge();
                int id = Option(bridge, "GBP", 900.0);
                HostSession.Host.Open(null);

                Assert.Equal("No booking file open", (string)Call(bridge.GetSeed())["error"]);
                Assert.Equal("No booking file open", (string)Call(bridge.BookOption(Request(id)))["error"]);
                Assert.DoesNotContain(server.Requests(), r => (string)r["path"] == BookPath);

                JObject reply = Call(bridge.PriceOnly(Request(id)));
                Assert.Equal("NOT_REPRICED", (string)reply["reprice_status"]);
                Assert.False((bool)reply["repriced"]);
                Assert.Equal(JTokenType.Null, LastBookBody(server)["repriced_total"].Type);
            }
        }

        [Fact]
        public void HostPricingInAnotherCurrencyKeepsTheStoredFare()
        {
            using (ApiServer server = Start())
            {
                FrontdeskBridge bridge = new FrontdeskBridge();
                int id = Option(bridge, "JPY", 150000.0);

                JObject reply = Call(bridge.PriceOnly(Request(id)));

                Assert.Equal("NOT_REPRICED", (string)reply["reprice_status"]);
                Assert.True((bool)reply["currency_mismatch"]);
                Assert.Equal("GBP", (string)reply["repriced_currency"]);
                JObject sent = LastBookBody(server);
                Assert.Equal(JTokenType.Null, sent["repriced_total"].Type);
                Assert.Null(sent["repriced_currency"]);
            }
        }

        [Fact]
        public void HostPricingNothingBooksAtTheStoredFare()
        {
            using (ApiServer server = Start())
            {
                FrontdeskBridge bridge = new FrontdeskBridge();
                int id = Option(bridge, "GBP", 180.0);
                HostSession.Host.Open("NOF004");

                JObject reply = Call(bridge.BookOption(Request(id)));

                Assert.Equal("NOT_REPRICED", (string)reply["reprice_status"]);
                Assert.False((bool)reply["repriced"]);
                Assert.Null(LastBookBody(server)["repriced_total"]);
                Assert.Equal(180.0, (double)server.FindBooking("NOF004")["total"]);
            }
        }

        [Fact]
        public void RepriceBeyondToleranceIsBlockedAndNothingIsApplied()
        {
            using (ApiServer server = Start())
            {
                FrontdeskBridge bridge = new FrontdeskBridge();
                int id = Option(bridge, "GBP", 800.0);

                JObject booked = Call(bridge.BookOption(Request(id)));
                JObject priced = Call(bridge.PriceOnly(Request(id)));

                foreach (JObject reply in new[] { booked, priced })
                {
                    Assert.Equal("REPRICE_BLOCKED", (string)reply["code"]);
                    Assert.True((bool)reply["reprice_blocked"]);
                    Assert.NotEmpty((string)reply["error"]);
                }
                Assert.Equal(900.0, (double)LastBookBody(server)["repriced_total"]);
                Assert.Null(server.FindBooking("SYN001")["quote_option_id"]);
            }
        }
    }
}
