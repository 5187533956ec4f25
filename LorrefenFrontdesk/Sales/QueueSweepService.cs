using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Lorrefen.Frontdesk.Common;
using Lorrefen.TravMis.Common;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// Lorrefen queue sweep — Frontdesk client side.
    ///
    /// A pass asks <c>queue-config</c> for the org's settings and the sweep lease. It
    /// then enumerates each ACTIVE queue strictly one at a time with
    /// <c>ListBookingFilesOnQueue</c>. Finally it posts the whole org in one body of
    /// <c>{pcc, workstation, sweep_started_at, queues:[...]}</c> to
    /// <c>queue-events</c>. Every posted queue carries its own <c>complete</c> flag.
    /// </summary>
    internal class QueueSweepService
    {
        /// <summary>Maximum number of pages read from one queue in a pass.</summary>
        private const int PageCap = 25;

        /// <summary>Hard wall-clock budget for ONE pass's enumeration. Crossing it
        /// stops the pass at the next queue boundary; the report is posted with the
        /// queues enumerated so far.</summary>
        private const long PassBudgetMs = 20000;

        /// <summary>queue-config path (Frontdesk endpoint). Config + lease + active
        /// queue list in ONE round trip.</summary>
        private const string ConfigPath = "/api/v1/plugin/queue-config";
        /// <summary>queue-events path (Frontdesk endpoint). The org-wide pass report.</summary>
        private const string EventsPath = "/api/v1/plugin/queue-events";

        /// <summary>The PCC this Frontdesk last swept. The timer reuses it for its
        /// queue-config call. Process-lifetime; empty until the first pass resolves a
        /// PCC.</summary>
        private static string lastKnownPcc;

        /// <summary>How many consecutive bootstrap passes ended without resolving a PCC
        /// while a desktop factory was available. Past the cap the timer stands down;
        /// a pass that resolves a PCC resets the count.</summary>
        private static int bootstrapGdsFailures;
        private const int BootstrapGdsFailureCap = 4;

        /// <summary>A consultant active within this span makes a timer pass step aside
        /// for the queues it has not read yet.</summary>
        private static readonly TimeSpan YieldIfActiveWithin = TimeSpan.FromSeconds(5);

        /// <summary>Fetch queue-config for <paramref name="pcc"/>. Unless
        /// <paramref name="manual"/>, the pass also needs <c>sweep_enabled</c> and the
        /// lease; otherwise <paramref name="skip"/> says why and null is returned.</summary>
        /// <param name="trigger"><c>HUMAN</c> or <c>TIMER</c>, carried to queue-config.</param>
        public QueueConfig Prepare(string pcc, bool manual, string trigger, out SweepOutcome skip)
        {
            skip = null;

            var api = new SalesApiClient();
            QueueConfig cfg = api.GetQueueConfig(pcc, Environment.MachineName, trigger);
            if (cfg == null)
            {
                string detail = api.LastErrorMessage.Length > 0
                    ? api.LastErrorMessage + (api.LastErrorCode.Length > 0 ? " [" + api.LastErrorCode + "]" : string.Empty)
                    : "queue-config unavailable";
                skip = SweepOutcome.Skip(detail);
                return null;
            }
            if (!manual)
            {
                if (!cfg.SweepEnabled)
                {
                    skip = SweepOutcome.Skip("sweep disabled for this org/PCC", cfg.SweepIntervalMinutes);
                    return null;
                }
                if (!cfg.LeaseGranted)
                {
                    string why = cfg.LeaseRefusedReason.Length > 0
                        ? cfg.LeaseRefusedReason
                        : "another workstation holds the sweep lease";
                    skip = SweepOutcome.Skip(why, cfg.SweepIntervalMinutes);
                    return null;
                }
            }
            return cfg;
        }

        /// <summary>Run one pass. <paramref name="manual"/> = the #FDQSWEEP command:
        /// it skips the <c>sweep_enabled</c> and lease checks and does not yield to the
        /// consultant. The trigger is always <c>HUMAN</c>.</summary>
        public SweepOutcome RunPass(bool manual)
        {
            SweepOutcome skip;
            SweepContext ctx = Begin(out skip);
            if (ctx == null) return skip;

            QueueConfig cfg = Prepare(ctx.Pcc, manual, "HUMAN", out skip);
            if (cfg == null) return skip;

            return EnumerateAndPost(ctx, cfg, !manual);
        }

        /// <summary>The timer's pass. Before any PCC is known it bootstraps with one
        /// ordinary pass. After that it asks queue-config for the last known PCC and
        /// sweeps only in AUTO mode. If the session's PCC has changed, that PCC's config
        /// is evaluated instead.</summary>
        public SweepOutcome RunTimerPass()
        {
            string pcc = lastKnownPcc;
            if (string.IsNullOrEmpty(pcc))
            {
                // Nothing swept yet this session: bootstrap with ONE pass, which resolves
                // a PCC for later ticks. No factory means the consultant is not signed in;
                // repeated failures with a factory stand the timer down.
                if (Helper.GetDesktopFactory() == null)
                    return SweepOutcome.Skip("not signed in — bootstrap sweep deferred");
                if (bootstrapGdsFailures >= BootstrapGdsFailureCap)
                    return SweepOutcome.Skip("bootstrap failed " + bootstrapGdsFailures
                        + "x with GDS reachable — timer stands down (run #FDQSWEEP to retry)");
                SweepOutcome first = RunPass(false);
                // A pass that resolved a PCC resets the streak; one that did not counts
                // as a failure.
                if (string.IsNullOrEmpty(lastKnownPcc)) bootstrapGdsFailures++;
                else bootstrapGdsFailures = 0;
                return first;
            }

            SweepOutcome skip;
            QueueConfig cfg = Prepare(pcc, false, "TIMER", out skip);
            if (cfg == null) return skip;

            if (!cfg.IsAutoMode)
                return SweepOutcome.Skip("sweep_mode=MANUAL — timer sweeps off (E-3/E-4); use #FDQSWEEP or the worklist's Run now",
                    cfg.SweepIntervalMinutes);

            // The PCC may have changed since the last pass. If it did, re-evaluate the
            // config for the NEW PCC rather than sweeping on stale config.
            SweepContext ctx = Begin(out skip);
            if (ctx == null) return skip;
            if (!string.Equals(ctx.Pcc, pcc, StringComparison.OrdinalIgnoreCase))
            {
                cfg = Prepare(ctx.Pcc, false, "TIMER", out skip);
                if (cfg == null) return skip;
                if (!cfg.IsAutoMode)
                    return SweepOutcome.Skip("sweep_mode=MANUAL for " + ctx.Pcc + " — timer sweeps off",
                        cfg.SweepIntervalMinutes);
            }

            return EnumerateAndPost(ctx, cfg, true);
        }

        /// <summary>List the queues and resolve the PCC for the manual and timer passes.
        /// <paramref name="skip"/> is set when there is nothing to sweep (no factory,
        /// no queues, no PCC) so the caller can return it verbatim.</summary>
        public SweepContext Begin(out SweepOutcome skip)
        {
            skip = null;
            var ctx = new SweepContext
            {
                SweepStartedAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                Clock = Stopwatch.StartNew()
            };

            ctx.Factory = Helper.GetDesktopFactory();
            if (ctx.Factory == null)
            {
                skip = SweepOutcome.Skip("no Galileo desktop factory — not signed in?");
                return null;
            }

            try
            {
                QueueListResponse resp = ctx.Factory.ListQueues();
                if (resp == null)
                {
                    skip = SweepOutcome.Skip("ListQueues returned null");
                    return null;
                }
                ctx.ListError = resp.ErrorMessage ?? string.Empty;
                ctx.Queues = resp.Items;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("QueueSweep.listQueues", ex);
                skip = SweepOutcome.Skip("ListQueues failed — " + ex.Message);
                return null;
            }

            if (ctx.Queues == null || ctx.Queues.Count == 0)
            {
                skip = SweepOutcome.Skip("no queues returned"
                    + (ctx.ListError.Length > 0 ? " (" + ctx.ListError + ")" : string.Empty));
                return null;
            }

            ctx.Pcc = ResolvePcc(ctx.Factory, ctx.Queues);
            if (string.IsNullOrEmpty(ctx.Pcc))
            {
                skip = SweepOutcome.Skip("could not resolve PCC");
                return null;
            }
            lastKnownPcc = ctx.Pcc;

            return ctx;
        }

        /// <summary>Enumerate the queues queue-config named as ACTIVE, then post the
        /// report in one call.
        ///
        /// <para>A queue that is not active, or that comes after the budget ran out or
        /// after the consultant came back, is posted with <c>complete=false</c> and no
        /// items. An active queue missing from the listing is posted complete and empty,
        /// but only when the listing itself reported no error.</para></summary>
        public SweepOutcome EnumerateAndPost(SweepContext ctx, QueueConfig cfg, bool yieldToConsultant)
        {
            GalileoDesktopFactory factory = ctx.Factory;
            ReadOnlyCollection<QueueItem> queues = ctx.Queues;
            string listError = ctx.ListError;
            string sweepStartedAt = ctx.SweepStartedAt;
            Stopwatch sw = ctx.Clock;

            var items = new JArray();
            var enumeratedQueues = new HashSet<int>();
            int enumerated = 0, rows = 0, capHit = 0, skippedDormant = 0, budgetSkipped = 0, yielded = 0;

            foreach (QueueItem q in queues)
            {
                int queueNumber;
                if (!int.TryParse(SafeStr(q.Number), System.Globalization.NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out queueNumber))
                {
                    DiagnosticLog.Warn("QueueSweep.queue", "non-numeric queue number skipped",
                        new { Number = SafeStr(q.Number), Name = SafeStr(q.Name) });
                    continue;
                }
                enumeratedQueues.Add(queueNumber);

                var qObj = new JObject();
                qObj["queue_number"] = queueNumber;
                qObj["queue_name"] = SafeStr(q.Name);
                qObj["category"] = string.IsNullOrEmpty(SafeStr(q.CategoryCode)) ? null : SafeStr(q.CategoryCode);
                // Inactive queues, queues past the budget and, on timer passes, queues
                // reached after the consultant came back are posted incomplete.
                bool yieldNow = yieldToConsultant && ConsultantActivity.Idle < YieldIfActiveWithin;
                if (!cfg.IsActive(queueNumber) || sw.ElapsedMilliseconds > PassBudgetMs || yieldNow)
                {
                    if (cfg.IsActive(queueNumber))
                    {
                        if (yieldNow) yielded++; else budgetSkipped++;
                    }
                    qObj["complete"] = false;
                    qObj["pages"] = 0;
                    qObj["rows"] = 0;
                    qObj["items"] = new JArray();
                    items.Add(qObj);
                    continue;
                }

                QueuePage page = EnumerateQueue(factory, queueNumber, sw);
                qObj["complete"] = page.Complete;
                qObj["pages"] = page.Pages;
                qObj["rows"] = page.Rows;
                qObj["items"] = page.Items;
                items.Add(qObj);

                enumerated++;
                rows += page.Rows;
                if (page.CapHit)
                {
                    capHit++;
                    DiagnosticLog.Warn("QueueSweep.cap",
                        "queue hit the page cap — reported complete=false, so the server will neither clear nor baseline it; it will stay silent until a pass enumerates it exhaustively",
                        new { QueueNumber = queueNumber, QueueName = SafeStr(q.Name), Pages = page.Pages, Rows = page.Rows, PageCap = PageCap });
                }
            }

            // When the queue listing succeeded, an active queue it did not name is
            // posted as complete and empty. After a listing error they are left out.
            if (listError.Length == 0)
            {
                foreach (int active in cfg.ActiveQueues)
                {
                    if (enumeratedQueues.Contains(active)) continue;
                    var qAbs = new JObject();
                    qAbs["queue_number"] = active;
                    qAbs["complete"] = true;
                    qAbs["pages"] = 0;
                    qAbs["rows"] = 0;
                    qAbs["items"] = new JArray();
                    items.Add(qAbs);
                    skippedDormant++;
                }
            }

            var report = new JObject();
            report["pcc"] = ctx.Pcc;
            report["workstation"] = Environment.MachineName;
            report["sweep_started_at"] = sweepStartedAt;
            report["queues"] = items;

            var events = new SalesApiClient().PostQueueEvents(report);
            sw.Stop();

            DiagnosticLog.Info("QueueSweep",
                new
                {
                    Pcc = ctx.Pcc,
                    Workstation = Environment.MachineName,
                    Queues = items.Count,
                    QueuesEnumerated = enumerated,
                    Rows = rows,
                    Capped = capHit,
                    DormantSkipped = skippedDormant,
                    BudgetSkipped = budgetSkipped,
                    Yielded = yielded,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    Posted = events.Ok,
                    Error = events.ErrorMessage,
                    Report = events.Summary
                });

            if (yielded > 0)
            {
                DiagnosticLog.Info("QueueSweep.yield",
                    new { Why = "consultant returned mid-pass — remaining queues left incomplete for the next pass", Queues = yielded });
            }
            if (budgetSkipped > 0)
            {
                DiagnosticLog.Warn("QueueSweep.budget",
                    "pass exceeded its wall-clock budget — remaining queues posted incomplete (not cleared, not baselined); the next pass resumes",
                    new { BudgetMs = PassBudgetMs, ElapsedMs = sw.ElapsedMilliseconds, Queues = budgetSkipped });
            }

            SweepOutcome outcome = SweepOutcome.Ran(items.Count, enumerated, rows, capHit,
                sw.ElapsedMilliseconds, events);
            outcome.IntervalMinutes = cfg.SweepIntervalMinutes;
            return outcome;
        }

        /// <summary>Enumerate one queue page by page until it has no more pages, the
        /// page cap is reached or the pass budget runs out. Each locator is reported
        /// once, with its traveler name and travel date.</summary>
        private QueuePage EnumerateQueue(GalileoDesktopFactory factory, int queueNumber,
            Stopwatch sw)
        {
            var page = new QueuePage { Items = new JArray() };
            // Duplicate-locator guard: a locator seen on an earlier page is counted as
            // a row but not reported again.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            bool hasMore = false;
            bool pressNext = false;
            do
            {
                ReadOnlyCollection<QueueBookingFile> files;
                try
                {
                    files = factory.ListBookingFilesOnQueue(queueNumber, out hasMore, pressNext);
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warn("QueueSweep.enumerate", "queue " + queueNumber
                        + " failed — " + ex.Message, new { QueueNumber = queueNumber, Pages = page.Pages });
                    page.Complete = false;
                    return page;
                }
                page.Pages++;

                if (files != null)
                {
                    foreach (QueueBookingFile f in files)
                    {
                        if (f == null) continue;
                        string locator = SafeStr(f.RecordLocator).Trim();
                        if (locator.Length == 0) continue;

                        page.Rows++;
                        if (!seen.Add(locator)) continue; // cross-page duplicate

                        var row = new JObject();
                        row["record_locator"] = locator;
                        row["traveler_name"] = NormalizeTravelerName(SafeStr(f.TravelerName));
                        string fd = FormatTravelDate(f.TravelDate);
                        row["travel_date"] = fd == null ? null : (JToken)fd;
                        page.Items.Add(row);
                    }
                }

                pressNext = true;
            } while (hasMore && page.Pages < PageCap
                     && sw.ElapsedMilliseconds <= PassBudgetMs);

            page.CapHit = hasMore && page.Pages >= PageCap;
            page.Complete = page.CapHit ? false : !hasMore;
            return page;
        }

        /// <summary>This workstation's own PCC: the factory's PCC first, then the
        /// active area's PCC, then the first PCC any queue row carries. Every session
        /// read is wrapped, because a read may throw on a session that is not fully
        /// set up.</summary>
        internal static string ResolvePcc(GalileoDesktopFactory factory,
            ReadOnlyCollection<QueueItem> queues)
        {
            // (1) The session's own identity.
            try
            {
                string own = SafeStr(factory.Pcc).Trim();
                if (own.Length > 0) return own;
            }
            catch { /* fall through to the session-information read */ }
            try
            {
                SessionInformation info = factory.GetSessionInformation();
                if (info != null && info.ActiveArea != null)
                {
                    string area = SafeStr(info.ActiveArea.AgentPcc).Trim();
                    if (area.Length > 0) return area;
                }
            }
            catch { /* fall through to the queue rows */ }

            // (2) Last resort: a PCC any queue row itself claims.
            foreach (QueueItem q in queues)
            {
                string p = SafeStr(q.Pcc).Trim();
                if (p.Length > 0) return p;
            }
            return string.Empty;
        }

        /// <summary>Returns the travel date as yyyy-MM-dd, or null if it is missing or
        /// unparseable (never fabricate).</summary>
        private static string FormatTravelDate(object travelDate)
        {
            if (travelDate == null) return null;
            if (travelDate is DateTime)
            {
                var d = (DateTime)travelDate;
                return d == DateTime.MinValue ? null : d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            string s = travelDate.ToString().Trim();
            if (s.Length == 0) return null;
            DateTime parsed;
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None,
                    out parsed))
                return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>Strip a leading "I/" and a leading item number run together with a
        /// passenger name (e.g. "1DOE/JANE" becomes "DOE/JANE"). A name that begins with
        /// a letter is left unchanged, and so is a value made only of digits.</summary>
        private static string NormalizeTravelerName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            string s = raw.Trim();
            if (s.StartsWith("I/", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            int i = 0;
            while (i < s.Length && char.IsDigit(s[i])) i++;
            if (i > 0 && i < s.Length) s = s.Substring(i);
            return s.Trim();
        }

        private static string SafeStr(object o)
        {
            return o == null ? string.Empty : o.ToString();
        }

        private sealed class QueuePage
        {
            public JArray Items;
            public int Pages;
            public int Rows;
            public bool Complete;
            public bool CapHit;
        }
    }

    /// <summary>Everything one sweep pass knows before it checks the config and lease
    /// and decides what to post: the factory, the queue listing, the PCC and the
    /// start time. Shared by the manual and timer paths.</summary>
    internal class SweepContext
    {
        public GalileoDesktopFactory Factory;
        public ReadOnlyCollection<QueueItem> Queues;
        public string ListError = string.Empty;
        public string Pcc;
        public string SweepStartedAt;
        public Stopwatch Clock;
    }

    internal class SweepOutcome
    {
        public bool DidRun;
        public string Text;
        /// <summary>The sweep interval queue-config advertised; 0 = none.</summary>
        public int IntervalMinutes;

        public static SweepOutcome Skip(string why)
        {
            return Skip(why, 0);
        }

        public static SweepOutcome Skip(string why, int intervalMinutes)
        {
            return new SweepOutcome
            {
                DidRun = false,
                IntervalMinutes = intervalMinutes,
                Text = "Lorrefen queue sweep: skipped — " + why
            };
        }

        public static SweepOutcome Ran(int posted, int enumerated, int rows, int capped,
            long ms, SweepPostResult r)
        {
            string text;
            if (!r.Ok)
            {
                text = "Lorrefen queue sweep: " + enumerated + " queue(s), " + rows
                    + " row(s) — POST FAILED: " + r.ErrorMessage;
            }
            else
            {
                text = "Lorrefen queue sweep: " + enumerated + "/" + posted + " queue(s) enumerated, "
                    + rows + " row(s) — " + r.Summary + " [" + ms + "ms]";
            }
            if (capped > 0) text += " · " + capped + " queue(s) hit the page cap (see travmis.log)";
            return new SweepOutcome { DidRun = true, Text = text };
        }
    }
}
