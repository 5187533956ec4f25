using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Lorrefen.Frontdesk.Sales;
using Lorrefen.Stubs.LorrefenApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Travelport.Smartpoint.Helpers.Core;
using Xunit;

namespace Lorrefen.Tests
{
    /// <summary>#FDQSWEEP and the background timer: the host's queues read and posted as queue events.</summary>
    public class QueueSweepTests
    {
        private const string EventsPath = "/api/v1/plugin/queue-events";

        [Fact]
        public void ManualPassPostsTheActiveQueuesAndTheNextPassReportsALocatorThatMoved()
        {
            using (ApiServer server = QueueData.StartApi(null))
            {
                JObject session = QueueData.Read("session.json");
                HostSession.Load(session);

                SweepOutcome first = new QueueSweepService().RunPass(manual: true);
                Assert.StartsWith("Lorrefen queue sweep: 2/5 queue(s) enumerated, 4 row(s) — baseline, 0 opened, 0 bumped, 0 cleared, "
                    + "3 queue(s) baselined, 0 activit(ies), 3 known, 1 unknown [", first.Text);

                JObject body = (JObject)server.Requests().Single(r => (string)r["path"] == EventsPath)["body"];
                Assert.Equal("3XK1", (string)body["pcc"]);
                JArray queues = (JArray)body["queues"];
                Assert.Equal(new[] { 1, 12, 30, 49, 45 }, queues.Select(q => (int)q["queue_number"]));
                JToken ticketing = queues[0];
                Assert.Equal(new object[] { "TICKETING", "TK", true, 2, 3 }, new object[] { (string)ticketing["queue_name"], (string)ticketing["category"],
                    (bool)ticketing["complete"], (int)ticketing["pages"], (int)ticketing["rows"] });
                Assert.Equal(new[] { "K7QM2P", "PX9LQA", "N4VBRT" }, ticketing["items"].Select(i => (string)i["record_locator"]));
                Assert.Equal("HALLORAN/MAEVE", (string)ticketing["items"][0]["traveler_name"]);
                Assert.Equal(QueueData.Day(30), (string)ticketing["items"][0]["travel_date"]);
                // The inactive queue is posted incomplete and unread; the active queue the GDS does not list, complete and empty.
                Assert.False((bool)queues[2]["complete"]);
                Assert.Empty((JArray)queues[2]["items"]);
                Assert.True((bool)queues[4]["complete"]);
                Assert.Null(queues[4]["queue_name"]);

                // N4VBRT moves from queue 1 to queue 12 before the next pass.
                session["Queues"][0]["Locators"].Last.Remove();
                ((JArray)session["Queues"][1]["Locators"]).Add("N4VBRT");
                HostSession.Load(session);
                Assert.StartsWith("Lorrefen queue sweep: 2/5 queue(s) enumerated, 4 row(s) — 1 opened, 0 bumped, 1 cleared, "
                    + "0 queue(s) baselined, 2 activit(ies), 3 known, 1 unknown [", new QueueSweepService().RunPass(manual: true).Text);
            }
        }

        [Fact]
        public void PassSkipsWhenNotSignedInWithoutQueuesOrPccAndWhenQueueConfigIsRefused()
        {
            using (ApiServer server = QueueData.StartApi(null))
            {
                HostSession.Load(new JObject { ["SignedIn"] = false });
                Assert.Equal("Lorrefen queue sweep: skipped — no Galileo desktop factory — not signed in?", new QueueSweepService().RunPass(true).Text);
                Travelport.Smartpoint.Helpers.UI.UIHelper.Instance.CurrentTEControl = null;
                Assert.Equal("Lorrefen queue sweep: skipped — no Galileo desktop factory — not signed in?", new QueueSweepService().RunPass(true).Text);

                JObject session = QueueData.Read("session.json");
                session.Remove("Queues");
                HostSession.Load(session);
                Assert.Equal("Lorrefen queue sweep: skipped — no queues returned", new QueueSweepService().RunPass(true).Text);

                session = QueueData.Read("session.json");
                session["Agency"]["Pcc"] = string.Empty;
                HostSession.Load(session);
                Assert.Equal("Lorrefen queue sweep: skipped — could not resolve PCC", new QueueSweepService().RunPass(true).Text);

                session = QueueData.Read("session.json");
                session["Agency"]["Pcc"] = "7QW2";
                TestHost.StoreKey(server.BaseUrl, "7QW2", QueueData.Key);
                HostSession.Load(session);
                Assert.Equal("Lorrefen queue sweep: skipped — PCC 7QW2 is not registered under this API key. [PCC_MISMATCH]",
                    new QueueSweepService().RunPass(true).Text);
                Assert.DoesNotContain(server.Requests(), r => (string)r["path"] == EventsPath);
            }
        }

        [Fact]
        public void TimerPassStepsAsideForADisabledSweepALeaseHeldElsewhereAndManualModeButAManualPassRuns()
        {
            QueueData.SetStatic(typeof(ConsultantActivity), "lastTicks", DateTime.UtcNow.AddMinutes(-10).Ticks);
            Func<ApiServer, int> posts = s => s.Requests().Count(r => (string)r["path"] == EventsPath);

            // Before any PCC is known the timer bootstraps with an ordinary pass, which needs the sweep on.
            using (ApiServer server = QueueData.StartApi(cfg => cfg["sweep_enabled"] = false))
            {
                HostSession.Load(QueueData.Read("session.json"));
                QueueData.ResetSweep(null);
                Assert.Equal("Lorrefen queue sweep: skipped — sweep disabled for this org/PCC", new QueueSweepService().RunTimerPass().Text);
                Assert.Equal(0, posts(server));
                Assert.True(new QueueSweepService().RunPass(true).DidRun);
                Assert.Equal(1, posts(server));
            }

            using (ApiServer server = QueueData.StartApi(null))
            {
                HostSession.Load(QueueData.Read("session.json"));
                QueueData.ResetSweep("3XK1");
                using (WebClient other = new WebClient())
                {
                    other.Headers["X-API-Key"] = QueueData.Key;
                    other.DownloadString(server.BaseUrl + "/api/v1/plugin/queue-config?pcc=3XK1&workstation=DESK-7&trigger=TIMER");
                }
                Assert.StartsWith("Lorrefen queue sweep: skipped — workstation DESK-7 holds the sweep lease until ", new QueueSweepService().RunTimerPass().Text);
                Assert.EndsWith("&trigger=TIMER", (string)server.Requests().Last()["query"]);
                Assert.Equal(0, posts(server));
                Assert.True(new QueueSweepService().RunPass(true).DidRun);
                Assert.Equal(1, posts(server));
            }

            using (ApiServer server = QueueData.StartApi(cfg => cfg["sweep_mode"] = "MANUAL"))
            {
                HostSession.Load(QueueData.Read("session.json"));
                QueueData.ResetSweep("3XK1");
                Assert.Equal("Lorrefen queue sweep: skipped — sweep_mode=MANUAL — timer sweeps off (E-3/E-4); use #FDQSWEEP or the worklist's Run now",
                    new QueueSweepService().RunTimerPass().Text);
                Assert.True(new QueueSweepService().RunPass(true).DidRun);
                Assert.Equal(1, posts(server));
            }
        }

        [Fact]
        public void SchedulerSkipsATickWhileTheConsultantIsActiveAndAdoptsTheServersInterval()
        {
            MethodInfo onTick = typeof(QueueSweepScheduler).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo interval = typeof(QueueSweepScheduler).GetField("intervalMinutes", BindingFlags.NonPublic | BindingFlags.Static);
            using (ApiServer server = QueueData.StartApi(null))
            {
                HostSession.Load(QueueData.Read("session.json"));
                QueueData.ResetSweep(null);
                interval.SetValue(null, 15);

                QueueSweepScheduler.NoteConsultantActivity();
                onTick.Invoke(null, new object[] { null });
                Assert.Empty(server.Requests());
                Assert.Equal(15, interval.GetValue(null));

                // With no entry since start-up the idle time counts from Start(), not from an entry before it.
                QueueData.SetStatic(typeof(ConsultantActivity), "lastTicks", DateTime.UtcNow.AddMinutes(-10).Ticks);
                QueueSweepScheduler.Start();
                QueueSweepScheduler.Stop();
                onTick.Invoke(null, new object[] { null });
                Assert.Empty(server.Requests());

                // The first tick, that long after start-up with no entry, runs the pass.
                QueueData.SetStatic(typeof(ConsultantActivity), "lastTicks", DateTime.UtcNow.AddMinutes(-2).Ticks);
                onTick.Invoke(null, new object[] { null });
                Assert.Single(server.Requests(), r => (string)r["path"] == EventsPath);
                Assert.Equal(7, interval.GetValue(null));
                interval.SetValue(null, 15);
            }
        }
    }

    /// <summary>The queue tests' data: files under Data/Queues with {D±n} for today ± n days, and a server over them.</summary>
    internal static class QueueData
    {
        public const string Key = "lf_harbourline_live_7c41";

        public static string Day(int offset)
        {
            return DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static JObject Read(string file)
        {
            string text = Regex.Replace(File.ReadAllText(TestHost.DataPath(Path.Combine("Queues", file))), @"\{D([+-]\d+)\}",
                m => Day(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)));
            using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        /// <summary>Starts the API stand-in with the accounts, the PCC's queue config changed by <paramref name="tweak"/>, and keeps the key.</summary>
        public static ApiServer StartApi(Action<JObject> tweak)
        {
            string home = TestEnv.Home;
            JObject accounts = Read("accounts.json");
            if (tweak != null) tweak((JObject)accounts["orgs"][0]["queue_config"]["3XK1"]);
            ApiServer server = new ApiServer(accounts);
            server.Start(0);
            TestHost.PointPluginAt(server.BaseUrl);
            TestHost.StoreKey(server.BaseUrl, "3XK1", Key);
            return server;
        }

        /// <summary>Forgets the PCC the sweep last resolved (or sets it) and its bootstrap failures.</summary>
        public static void ResetSweep(string lastKnownPcc)
        {
            SetStatic(typeof(QueueSweepService), "lastKnownPcc", lastKnownPcc);
            SetStatic(typeof(QueueSweepService), "bootstrapGdsFailures", 0);
        }

        public static void SetStatic(Type type, string field, object value)
        {
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }
    }
}
