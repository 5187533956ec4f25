using System;
using System.IO;
using System.Linq;
using Lorrefen.Frontdesk.Sales;
using Newtonsoft.Json.Linq;
using Travelport.Smartpoint.Helpers.Core;
using Travelport.TravelData.Factory;
using Xunit;

namespace Lorrefen.Tests
{
    /// <summary>
    /// #FDQPROBE: the diagnostic modes through QueueProbeService.Run, as the Handler calls it,
    /// against the stand-in host.
    /// </summary>
    public class QueueProbeTests
    {
        // The runner may shadow-copy the test assembly; the data sits beside the original.
        private static GalileoDesktopFactory Load()
        {
            return TestHost.LoadSession("Probe/session.json");
        }

        [Fact]
        public void QueueListingModesCountTheOfficesQueuesAndPageUpToTheCap()
        {
            Load();

            Assert.StartsWith("Lorrefen QProbe LQ: 2 queues [WA CLEAN,", new QueueProbeService().Run("LQ"));
            Assert.StartsWith("Lorrefen QProbe LQ: 1 queues [", new QueueProbeService().Run("LQ 7zz2"));

            // Seven bookings at two a page: at most three pages are read, however many are asked for.
            Assert.StartsWith("Lorrefen QProbe LBF: 6 BFs on Q12 over 3 page(s), MORE remain (cap 3) [WA CLEAN,", new QueueProbeService().Run("LBF 12 25"));
            Assert.StartsWith("Lorrefen QProbe LBF: 4 BFs on Q12 over 2 page(s), MORE remain (cap 2) [", new QueueProbeService().Run("LBF 12 2"));
            Assert.StartsWith("Lorrefen QProbe LBF: 3 BFs on Q90 over 2 page(s) [", new QueueProbeService().Run("LBF 90"));
            Assert.StartsWith("Lorrefen QProbe LBF: usage: LBF <queueNumber> [pages]", new QueueProbeService().Run("LBF Q12"));
        }

        [Fact]
        public void QueueClearWalksThenRemovesOnlyOnTheScratchQueue()
        {
            GalileoDesktopFactory host = Load();
            Func<string, int> count = q => host.ListQueues().Items.First(i => i.Number == q).QueuePnrCount;

            Assert.Contains("QCLEAR: walked 3 entries on queue 90 (queue drained after 3), signed out", new QueueProbeService().Run("QCLEAR"));
            Assert.Equal(3, count("90"));

            Assert.Contains("QCLEAR: removed 2 entries on queue 90 (cap reached), signed out", new QueueProbeService().Run("QCLEAR 2 REMOVE"));
            Assert.Equal(1, count("90"));
            Assert.Contains("QCLEAR: removed 1 entry on queue 90 (queue drained after 1), signed out", new QueueProbeService().Run("qclear remove"));
            Assert.Contains("QCLEAR: queue 90 was EMPTY — nothing walked (queue empty at sign-in), signed out", new QueueProbeService().Run("QCLEAR 12"));

            Assert.Equal(0, count("90"));
            Assert.Equal(7, count("12"));
        }

        [Fact]
        public void TerminalModesKeepToTheAllowListAndFollowPagesUpToTheCap()
        {
            GalileoDesktopFactory host = Load();

            string cmd = new QueueProbeService().Run("CMD *HTE");
            Assert.StartsWith("Lorrefen QProbe CMD: 5 lines for '*HTE' (last: ')>') [WA CLEAN,", cmd);

            // Neither an entry off the list nor a display diverted to a queue goes on the wire.
            int sent = host.Entries.Count;
            Assert.Contains("rejected — not on the display-only allowlist", new QueueProbeService().Run("CMD XI"));
            Assert.Contains("rejected — not on the display-only allowlist", new QueueProbeService().Run("CMD *HTE-Q/12"));
            Assert.Contains("rejected — not on the display-only allowlist", new QueueProbeService().Run("MDCAP LD/ALL-Q/12"));
            Assert.Equal(sent, host.Entries.Count);

            // 11 history lines at 4 a page: three pages, the first two ending in the more indicator.
            sent = host.Entries.Count;
            Assert.Contains("MDCAP: 13 lines over 3 page(s) for '*HTE' (complete)", new QueueProbeService().Run("MDCAP *HTE"));
            Assert.Equal(new[] { "*HTE", "MD", "MD" }, host.Entries.GetRange(sent, host.Entries.Count - sent));

            sent = host.Entries.Count;
            Assert.Contains("MDCAP: 10 lines over 2 page(s) for '*HTE' (CAP HIT — incomplete)", new QueueProbeService().Run("mdcap 2 *HTE"));
            Assert.Equal(new[] { "*HTE", "MD" }, host.Entries.GetRange(sent, host.Entries.Count - sent));
        }

        [Fact]
        public void WorkAreaModesSurveyAndHopBackToWhereTheTerminalWas()
        {
            GalileoDesktopFactory host = Load();

            Assert.Contains("AREAS: 5 areas, active=A, 4 free (candidates for the sweep) [WA CLEAN,", new QueueProbeService().Run("AREAS"));

            Assert.Contains("HOP: A → B → A (restored)", new QueueProbeService().Run("HOP"));
            Assert.Contains("HOP: A → D → A (restored)", new QueueProbeService().Run("HOP d"));
            Assert.Contains("[WA CLEAN,", new QueueProbeService().Run("HOP C"));
            Assert.Equal("A", host.ActiveAreaName);
            Assert.Equal("K7Q2ZP", host.OpenBooking.RecordLocator);
            Assert.Contains("HOP: target area == current area (A)", new QueueProbeService().Run("HOP A"));

            // Started from another area, the hop returns there, not to A.
            host.ChangeWorkArea("C");
            Assert.Contains("HOP: C → B → C (restored)", new QueueProbeService().Run("HOP"));
            Assert.Equal("C", host.ActiveAreaName);
        }

        [Fact]
        public void SessionModesReadTheSignOnAndTheOpenBooking()
        {
            Load();

            Assert.Contains("SESS: 5 work areas (active A), members + BeginSession → log", new QueueProbeService().Run("SESS BEGIN"));
            Assert.Contains("XML: SessionWorkAreaInfo (shape 1) area A AgntID=ZZA chk= initials=ZA pcc=3XK1", new QueueProbeService().Run("XML SWA"));
            Assert.Contains("ATTR: R1 CreatorSignOn='3XK1ZZA' · R2 *HTE 5 lines", new QueueProbeService().Run("ATTR"));

            GalileoDesktopFactory host = Load();
            host.Open(null);
            Assert.Contains("ATTR: no booking file open — retrieve the PNR you want to attribute first", new QueueProbeService().Run("ATTR"));
        }

        [Fact]
        public void UnknownModeGivesTheUsageAndNoSignOnIsSaid()
        {
            GalileoDesktopFactory host = Load();
            string usage = new QueueProbeService().Run("QDROP 12");
            Assert.StartsWith("Lorrefen QProbe usage: #FDQPROBE WA | LQ [pcc]", usage);
            Assert.EndsWith("| QCLEAR [n] [REMOVE]", usage);
            Assert.Empty(host.Entries);

            HostSession.Load(new JObject { ["SignedIn"] = false });
            Assert.Equal("Lorrefen QProbe: no Galileo desktop factory — are you signed in?", new QueueProbeService().Run("AREAS"));
        }
    }
}
