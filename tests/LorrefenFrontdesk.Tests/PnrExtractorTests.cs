using System;
using System.Collections.Generic;
using System.Linq;
using Lorrefen.TravMis.Common;
using Newtonsoft.Json.Linq;
using Travelport.Smartpoint.Helpers.Core;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Xunit;

namespace Lorrefen.Tests
{
    /// <summary>
    /// PNR extraction by both copies of the extractor (Frontdesk's and TravMIS's), built the way
    /// the program builds them, on the open booking of the stand-in session.
    /// </summary>
    public class PnrExtractorTests
    {
        private static readonly Func<BookingFile, Utils, JObject>[] Extractors =
        {
            (bf, u) => new Lorrefen.Frontdesk.DataLayer.PnrExtractor(bf, u).Extract(),
            (bf, u) => new Lorrefen.TravMis.DataLayer.PnrExtractor(bf, u).Extract()
        };

        private static JObject Extract(Func<BookingFile, Utils, JObject> extractor, BookingFile bf)
        {
            var u = new Utils();
            u.GetAgencyInformation();
            return extractor(bf, u);
        }

        private static string Place(JToken location)
        {
            return location["code"] + "(" + location["terminal"] + ")";
        }

        [Fact]
        public void BothCopiesExtractTheBookingWithWhatTheTerminalAdds()
        {
            foreach (var extractor in Extractors)
            {
                GalileoDesktopFactory host = TestHost.LoadSession("Booking/session.json");
                JObject root = Extract(extractor, Helper.GetBookingFile());
                JObject pnr = (JObject)root["pnr"];

                Assert.Equal("MIS001 7LR1 2026-11-20T09:15:00 Lorrefen Travel ZZB",
                    string.Join(" ", pnr["record_locator"], pnr["pcc"], pnr["booking_date"], root["agency"]["name"], root["agency"]["agent_id"]));
                Assert.Equal(new[] { "1 GREY/ANN Adult ann.grey@example.com", "2 GREY/TOM Child ann.grey@example.com" },
                    pnr["passengers"].Select(p => p["passenger_number"] + " " + p["last_name"] + "/" + p["first_name"] + " " + p["passenger_type"] + " " + p["email"]));

                Assert.Equal(new[] { "1 BA117 Y LHR(5)-JFK(8) 3451mi 480min", "2 AA177 M JFK(8)-SFO(2) 2586mi 450min" },
                    pnr["air_segments"].Select(s => s["segment_number"] + " " + s["carrier_code"] + s["flight_number"] + " " + s["booking_class"] + " "
                        + Place(s["origin"]) + "-" + Place(s["destination"]) + " " + s["flown_miles"] + "mi " + s["flight_duration_minutes"] + "min"));
                Assert.Equal(new[]
                    {
                        "LHR(5)-JFK(8) 777 I L LUNCH 512.34/1024.68 480+0 WIFI AVAILABLE",
                        "JFK(8)-ORD(3) 321 D S SNACK 180.50/361.00 165+60 ",
                        "ORD(3)-SFO(2) 321 D   350.25/700.50 285+0 "
                    },
                    pnr["air_segments"].SelectMany(s => s["legs"]).Select(l => Place(l["origin"]) + "-" + Place(l["destination"]) + " " + l["equipment_code"]
                        + " " + l["domestic_or_international"] + " " + string.Join("", l["meal_codes"]) + " " + l["meal_description"]
                        + " " + l["carbon_emission_economy"] + "/" + l["carbon_emission_premium"]
                        + " " + l["flight_duration_minutes"] + "+" + l["ground_time_minutes"] + " " + l["other_services"]));

                Assert.Equal(new[] { "CLIENT REF 4471" }, pnr["remarks"]["unassociated"].Select(r => (string)r));
                Assert.Equal(new[] { "AISLE SEAT PLEASE" }, pnr["remarks"]["itinerary"].Select(r => (string)r));
                Assert.Equal(new[] { "AISLE SEAT PLEASE" }, pnr["air_segments"][1]["remarks"].Select(r => (string)r));

                JToken ticket = Assert.Single(pnr["tickets"]);
                Assert.Equal("125-2345678901 1 BA 2026-11-21 610 GBP 95.5 705.5 YLOWGB",
                    string.Join(" ", ticket["ticket_number"], ticket["passenger_number"], ticket["plating_carrier"], ticket["issue_date"],
                        ticket["base_fare"], ticket["base_currency"], ticket["tax_total"], ticket["total_amount"], ticket["fare_basis"]));
                Assert.Equal(new[] { "GB 85", "US 10.5" }, ticket["taxes"].Select(t => t["code"] + " " + t["amount"]));
                Assert.Equal(new[] { "1 seg1 BA117 YLOWGB", "2 seg2 AA177 MLOWUS" },
                    ticket["coupons"].Select(c => c["coupon_number"] + " seg" + c["segment_number"] + " " + c["carrier_code"] + c["flight_number"] + " " + c["fare_basis"]));
                Assert.Equal(new[] { "125-2345678901", "" }, pnr["air_segments"][0]["passenger_details"].Select(d => (string)d["eticket_number"]));

                Assert.Equal(new[] { "*SVC1", "TTB1", "FLS1", "*SVC2", "TTB2", "FLS2" }, host.Entries);
            }
        }

        [Fact]
        public void TerminalsTheHostAddsReachTheSegmentAndASplitRemarkAloneIsNoDivide()
        {
            foreach (var extractor in Extractors)
            {
                GalileoDesktopFactory host = TestHost.LoadSession("Booking/session.json");
                host.Open("SPR003");
                BookingFile bf = Helper.GetBookingFile();
                JObject root = Extract(extractor, bf);
                JToken segment = root["pnr"]["air_segments"][0];
                Assert.Equal("LHR(5)-JFK(8)", Place(segment["origin"]) + "-" + Place(segment["destination"]));
                Func<JObject, IEnumerable<string>> warnings = r => (r["extraction_warnings"] ?? new JArray()).Select(w => (string)w["code"]);
                Assert.DoesNotContain("ticketTkneOnly", warnings(root));

                // The same booking flagged as divided looks for its TKNE-only ticket.
                bf.BookingFileIsSplit = true;
                root = Extract(extractor, bf);
                Assert.Single(warnings(root), "ticketTkneOnly");
            }
        }

        [Fact]
        public void EmptyBookingAndMissingGalileoFactoryTakeTheirCheckedPaths()
        {
            foreach (var extractor in Extractors)
            {
                GalileoDesktopFactory host = TestHost.LoadSession("Booking/session.json");
                host.Open(null);
                BookingFile empty = Helper.GetBookingFile();
                Assert.True(empty.IsEmpty);
                JObject pnr = (JObject)Extract(extractor, empty)["pnr"];
                Assert.Equal("", (string)pnr["record_locator"]);
                Assert.Equal("7LR1", (string)pnr["pcc"]);
                Assert.Empty(pnr["passengers"]);
                Assert.Empty(pnr["air_segments"]);
                Assert.Empty(pnr["tickets"]);
                Assert.Empty(host.Entries);

                // A booking read before the terminal lost its Galileo connection: the booking's own
                // data, nothing the host would add, no tickets, and no agency.
                host.Open("MIS001");
                BookingFile bf = Helper.GetBookingFile();
                HostSession.Load(new JObject { ["SignedIn"] = false });
                Assert.Null(Helper.GetBookingFile());
                pnr = (JObject)Extract(extractor, bf)["pnr"];
                Assert.Equal("MIS001", (string)pnr["record_locator"]);
                Assert.Equal("", (string)pnr["pcc"]);
                Assert.Equal(2, pnr["passengers"].Count());
                Assert.Equal(new[] { 0, 0 }, pnr["air_segments"].Select(s => (int)s["flown_miles"]));
                Assert.Equal(new[] { 1, 2 }, pnr["air_segments"].Select(s => s["legs"].Count()));
                Assert.All(pnr["air_segments"].SelectMany(s => s["legs"]), l => Assert.Null(l["carbon_emission_economy"]));
                Assert.Empty(pnr["tickets"]);
                Assert.Empty(host.Entries);
            }
        }
    }
}
