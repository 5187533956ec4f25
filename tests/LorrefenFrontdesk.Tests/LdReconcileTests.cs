using System;
using System.Globalization;
using System.Linq;
using Lorrefen.Frontdesk.Sales;
using Lorrefen.Stubs.LorrefenApi;
using Newtonsoft.Json.Linq;
using Travelport.Smartpoint.Helpers.Core;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Xunit;

namespace Lorrefen.Tests
{
    /// <summary>#FDLD: the LD window placed on the scratch queue, walked, posted, cleared and attributed.</summary>
    public class LdReconcileTests
    {
        private const string SnapshotPath = "/api/v1/plugin/ld-snapshot";

        private static string Gds(int offset)
        {
            DateTime d = DateTime.Today.AddDays(offset);
            return d.Day.ToString(CultureInfo.InvariantCulture) + d.ToString("MMM", CultureInfo.InvariantCulture).ToUpperInvariant();
        }

        private static int OnQueue(GalileoDesktopFactory host, int queue)
        {
            return host.ListQueues().Items.Where(q => q.Number == queue.ToString(CultureInfo.InvariantCulture)).Sum(q => q.QueuePnrCount);
        }

        [Fact]
        public void PassPostsTheWindowsBookingsClearsTheScratchQueueAndAttributesTheUnknownOne()
        {
            using (ApiServer server = QueueData.StartApi(null))
            {
                GalileoDesktopFactory host = HostSession.Load(QueueData.Read("session.json"));

                LdOutcome outcome = new LdReconcileService().RunPass(manual: true);

                Assert.StartsWith("Lorrefen LD reconcile: 3 booking file(s) — 1 new to Lorrefen, 1 to cancel, 1 missing from GDS [", outcome.Text);
                string criteria = "LD/ALL/C" + Gds(-30) + "*" + Gds(0) + "/" + Gds(0) + "*" + Gds(361);
                Assert.Equal(new[] { criteria + "-Q/49", criteria + "-D" }, host.Entries);
                Assert.Equal(0, OnQueue(host, 49));
                Assert.Equal("A", host.ActiveAreaName);
                Assert.Equal("K7QM2P", host.OpenBooking.RecordLocator);

                JObject snapshot = (JObject)server.Requests().Single(r => (string)r["path"] == SnapshotPath)["body"];
                Assert.True((bool)snapshot["complete"]);
                Assert.Equal(QueueData.Day(0), (string)snapshot["segment_start"]);
                Assert.Equal(new[] { "K7QM2P", "PX9LQA", "N4VBRT" }, snapshot["locators"].Select(l => (string)l["locator"]));
                Assert.Equal("1VOSS/KARL", (string)snapshot["locators"][2]["traveler_name"]);
                Assert.Equal(QueueData.Day(10), (string)snapshot["locators"][2]["travel_date"]);

                JObject attribution = (JObject)server.Requests().Single(r => (string)r["path"] == "/api/v1/plugin/ld-attribution")["body"];
                Assert.Equal("{\"pcc\":\"3XK1\",\"creators\":[{\"record_locator\":\"N4VBRT\",\"initials\":\"ZQ\",\"owning_pcc\":\"3XK1\"}]}",
                    attribution.ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        [Fact]
        public void PassSkipsWithoutScratchQueueWindowOrPlacementAndPostsPartialWhenTheQueueTookFewerThanMatched()
        {
            Func<Action<JObject>, string> skipped = tweak =>
            {
                using (ApiServer server = QueueData.StartApi(tweak))
                {
                    HostSession.Load(QueueData.Read("session.json"));
                    string text = new LdReconcileService().RunPass(true).Text;
                    Assert.DoesNotContain(server.Requests(), r => (string)r["path"] == SnapshotPath);
                    return text;
                }
            };
            Assert.Equal("Lorrefen LD reconcile: skipped — no LD scratch queue nominated for this PCC — set one on DESK 385",
                skipped(cfg => cfg.Remove("scratch_queue")));
            Assert.Equal("Lorrefen LD reconcile: skipped — server did not supply an LD window", skipped(cfg => cfg.Remove("ld_window_end")));
            // A creation window reaching past today is refused by the host.
            Assert.Equal("Lorrefen LD reconcile: skipped — LD placement failed — no queued-count confirmation in the response",
                skipped(cfg => cfg["ld_window_end"] = QueueData.Day(5)));

            // A stale booking file left on the scratch queue, which holds only two of the three matches.
            using (ApiServer server = QueueData.StartApi(null))
            {
                JObject session = QueueData.Read("session.json");
                session["Queues"][3]["Locators"] = new JArray("H2OLDX");
                session["Queues"][3]["Capacity"] = 2;
                GalileoDesktopFactory host = HostSession.Load(session);

                Assert.StartsWith("Lorrefen LD reconcile: 2 booking file(s) — 0 new to Lorrefen, 1 to cancel, 0 missing from GDS "
                    + "(partial — absence checks skipped) [pre-cleared 1 stale] [", new LdReconcileService().RunPass(true).Text);
                Assert.False((bool)server.Requests().Single(r => (string)r["path"] == SnapshotPath)["body"]["complete"]);
                Assert.Equal(0, OnQueue(host, 49));
            }
        }
    }
}
