using System;
using System.Linq;
using Lorrefen.TravMis.Bridge;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Travelport.TravelData.Factory;
using Xunit;

namespace Lorrefen.Tests
{
    /// <summary>
    /// What the TravMIS page calls on its bridge: the MIS seed of the open booking, the DI lines
    /// written back and verified, and closing the window.
    /// </summary>
    public class MisBridgeTests
    {
        private static JObject Parse(string json)
        {
            return JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        private static string Lines(JToken diLines)
        {
            return string.Join("|", diLines.Select(d => d["line"] + " " + d["text"]));
        }

        private static string Results(JObject reply)
        {
            return string.Join("|", reply["results"].Select(r => r["index"] + " " + r["ok"] + " " + r["response"]));
        }

        [Fact]
        public void SeedHoldsTheOpenBookingWithItsFaresAndDiLines()
        {
            TestHost.LoadSession("Booking/session.json");

            JObject seed = Parse(new MisBridge().GetMisSeed("{\"base_currency\":\"GBP\"}"));

            Assert.Equal("MIS001 7LR1 ZZB 2026-11-20 SFO INTERNATIONAL",
                string.Join(" ", seed["record_locator"], seed["pcc"], seed["agent_sign"], seed["created_date"], seed["destination"], seed["journey_scope"]));
            Assert.Equal(new[] { "1 GREY/ANN", "2 GREY/TOM" }, seed["passengers"].Select(p => p["number"] + " " + p["name"]));
            Assert.Equal(new[] { "ann.grey@example.com" }, seed["emails"].Select(e => (string)e));
            Assert.Equal(new[] { "1 LHR-JFK BA117 2026-12-10T08:30:00 True", "2 JFK-SFO AA177 2026-12-12T08:00:00 False" },
                seed["segments"].Select(s => s["number"] + " " + s["origin"] + "-" + s["destination"] + " " + s["carrier"] + s["flight"] + " " + s["departure"] + " " + s["international"]));
            Assert.Equal(new[] { "1/1 GREY/ANN GBP 610.00+95.50 [1,2] 1043.09kg 6037.00mi", "2/2 GREY/TOM GBP 458.00+10.50 [1,2] 1043.09kg 6037.00mi" },
                seed["fares"].Select(f => f["fq_number"] + "/" + f["passenger_number"] + " " + f["passenger_name"] + " " + f["currency"] + " " + f["filed"] + "+" + f["taxes"]
                    + " " + f["segments"].ToString(Formatting.None) + " " + f["co2_kg"] + "kg " + f["miles"] + "mi"));
            Assert.Equal("2086.18", (string)seed["co2_kg"]);
            Assert.Equal(new JObject { ["from"] = "GBP", ["to"] = "GBP", ["rate"] = "1" }, seed["exchange_rate"]);
            Assert.Equal("1 DI.FT-MIS CC 4471|2 DI.FT-OLD COST CENTRE|3 DI.FT-CLIENT ACME", Lines(seed["di_lines"]));
        }

        [Fact]
        public void WriteRemovesTheEarlierLineThenAddsEachChunk()
        {
            GalileoDesktopFactory host = TestHost.LoadSession("Booking/session.json");

            JObject reply = Parse(new MisBridge().WriteDiLines(new JObject
            {
                ["record_locator"] = "mis001",
                ["remove"] = new JArray(2),
                ["chunks"] = new JArray("DI.FT-COST CENTRE 88+DI.FT-PROJECT ALPHA", "DI.FT-APPROVED BY JS")
            }.ToString()));

            Assert.Equal("0 True *|1 True *", Results(reply));
            string now = "1 DI.FT-MIS CC 4471|2 DI.FT-CLIENT ACME|3 DI.FT-COST CENTRE 88|4 DI.FT-PROJECT ALPHA|5 DI.FT-APPROVED BY JS";
            Assert.Equal(now, Lines(reply["di_lines"]));
            Assert.Equal(new[] { "*DI", "DI.2@", "*DI", "DI.FT-COST CENTRE 88+DI.FT-PROJECT ALPHA", "*DI", "DI.FT-APPROVED BY JS", "*DI" }, host.Entries);
            Assert.Equal(now, Lines(Parse(new MisBridge().GetMisSeed(null))["di_lines"]));
        }

        [Fact]
        public void CloseWindowAsksTheViewToClose()
        {
            string home = TestEnv.Home;
            int asked = 0;
            try
            {
                MisBridge.CloseRequested = () => asked++;
                new MisBridge().CloseWindow();
                Assert.Equal(1, asked);

                MisBridge.CloseRequested = () => { throw new InvalidOperationException("window gone"); };
                new MisBridge().CloseWindow();
            }
            finally
            {
                MisBridge.CloseRequested = null;
            }
        }

        [Fact]
        public void UnsafeWritesAreRefusedAndAFailedChunkStopsTheRest()
        {
            GalileoDesktopFactory host = TestHost.LoadSession("Booking/session.json");
            Func<string, int[], string[], JObject> write = (locator, remove, chunks) => Parse(new MisBridge().WriteDiLines(
                new JObject { ["record_locator"] = locator, ["remove"] = new JArray(remove), ["chunks"] = new JArray(chunks) }.ToString()));

            // Refused before anything reaches the host.
            JObject other = write("OTHER1", new int[0], new[] { "DI.FT-A", "DI.FT-B" });
            Assert.Equal("0 False Not written: the booking open in Smartpoint is MIS001.|1 False Not written: the booking open in Smartpoint is MIS001.", Results(other));
            Assert.Empty(other["di_lines"]);
            Assert.Equal("0 False Not written: the request contained an entry that is not a DI line.",
                Results(write("MIS001", new int[0], new[] { "DI.FT-A+NP.GENERAL REMARK" })));
            Assert.Empty(host.Entries);
            Assert.Equal("0 False Not written: the booking's DI lines changed since the form was opened. Close and reopen TravMIS.",
                Results(write("MIS001", new[] { 4 }, new[] { "DI.FT-A" })));
            Assert.Equal(new[] { "*DI" }, host.Entries);

            // The host refuses the second chunk (a free text needs text): the third is never sent.
            host.Entries.Clear();
            JObject stopped = write("MIS001", new int[0], new[] { "DI.FT-FIRST", "DI.FT-", "DI.FT-THIRD" });
            Assert.Equal("0 True *|1 False INVALID FORMAT - ITEM 1|2 False Not sent: an earlier part failed.", Results(stopped));
            Assert.Equal("1 DI.FT-MIS CC 4471|2 DI.FT-OLD COST CENTRE|3 DI.FT-CLIENT ACME|4 DI.FT-FIRST", Lines(stopped["di_lines"]));
            Assert.DoesNotContain("DI.FT-THIRD", host.Entries);

            // With no booking open there is no seed and nothing is written.
            host.Open(null);
            Assert.Equal("{\"error\":\"No booking is open in Smartpoint\"}", new MisBridge().GetMisSeed("{\"base_currency\":\"GBP\"}"));
            Assert.Equal("0 False Not written: the booking open in Smartpoint is none.", Results(write("MIS001", new int[0], new[] { "DI.FT-A" })));
        }
    }
}
