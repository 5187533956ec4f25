/*
 * Runs one reconcile pass against the Galileo desktop session. It resolves the PCC and queue
 * configuration, empties the scratch queue, and issues an LD command that places matching booking
 * files on that queue. It then reads those files back without removing them and posts the distinct
 * locators to the sales API. The placed count parsed from the GDS reply and an independent display
 * count decide whether the snapshot is marked complete. Afterward the queue is emptied again, and
 * locators the server names are retrieved to post their creators' initials. Clearing and
 * attribution hop to a spare work area through reflection-based calls and switch back in finally
 * blocks when the hop succeeded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Lorrefen.Frontdesk.Common;
using Lorrefen.TravMis.Common;
using Newtonsoft.Json.Linq;
using Travelport.TravelData.Factory;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// The low-frequency whole-system sweep.
    ///
    /// Issues one LD command for the server-supplied window and places every matching booking
    /// file on the PCC's scratch queue. It then walks that queue read-only and posts the
    /// locators as a snapshot.
    ///
    /// The snapshot is posted as incomplete (no absences) in three cases: the queue walk hit
    /// its page cap, an independent display count exceeds the placed count, or the placed
    /// count disagrees with the distinct locators enumerated.
    ///
    /// The scratch queue is cleared before the placement and again after the post.
    /// </summary>
    internal class LdReconcileService
    {
        /// <summary>
        /// Upper bound on ListBookingFilesOnQueue pages read by Enumerate; hitting it while more
        /// rows remain leaves the snapshot incomplete.
        /// </summary>
        private const int PageCap = 25;

        /// <summary>
        /// Maximum booking files removed in one ClearScratchQueue call; reaching it with a locator
        /// still current sets CapHit.
        /// </summary>
        private const int ClearCap = 1200;

        /// <summary>
        /// Cap on attribution attempts per pass; attributed and skipped locators both count toward
        /// it, so at most 40 RetrieveBookingFile calls are made.
        /// </summary>
        private const int AttributeCap = 40;

        /// <summary>
        /// segTo is today plus 361 days; the same segment window is shared by the placement, the
        /// display count and the post, so all three use identical criteria.
        /// </summary>
        private const int SegmentWindowDays = 361;

        /// <summary>
        /// Reads the placement confirmation: group 1 is the file count and group 2 the queue
        /// number, e.g. "257 BOOKING FILES ON QUEUE 49" gives 257 and 49; FILE or FILES both match,
        /// case ignored.
        /// </summary>
        private static readonly Regex PlacedCountRx = new Regex(@"(\d+)\s+BOOKING\s+FILES?\s+ON\s+QUEUE\s+(\d+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// The dots are optional, so both "B.F. COUNT 12" and "BF COUNT 12" yield 12.
        /// </summary>
        private static readonly Regex DisplayCountRx = new Regex(@"B\.?F\.?\s+COUNT\s+(\d+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Each early return produces a Skip outcome and nothing is posted; the API is reached only
        /// after enumeration succeeds. Pre-clear must run before placement, otherwise files left on
        /// the queue would be enumerated and posted as part of this window.
        /// </summary>
        public LdOutcome RunPass(bool manual)
        {
            var sw = Stopwatch.StartNew();
            GalileoDesktopFactory factory = Helper.GetDesktopFactory();
            // A null factory means there is no desktop session to send commands to, so the pass
            // stops before any GDS command.
            if (factory == null) return LdOutcome.Skip("no Galileo desktop factory — not signed in?");

            ReadOnlyCollection<Travelport.TravelData.QueueItem> queues;
            try
            {
                // The queue list is used here only so ResolvePcc can work out which PCC this
                // session belongs to.
                var resp = factory.ListQueues();
                if (resp == null) return LdOutcome.Skip("ListQueues returned null");
                queues = resp.Items;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("LdReconcile.listQueues", ex, null);
                return LdOutcome.Skip("ListQueues failed — " + ex.Message);
            }
            // An empty or missing list leaves nothing to resolve a PCC from.
            if (queues == null || queues.Count == 0) return LdOutcome.Skip("no queues returned");

            string pcc = QueueSweepService.ResolvePcc(factory, queues);
            if (string.IsNullOrEmpty(pcc)) return LdOutcome.Skip("could not resolve PCC");

            SweepOutcome prepOutcome;
            // Prepare supplies the server-side config, including the scratch queue and LD window;
            // manual passes are tagged HUMAN and timer passes TIMER. On a null config the prepare
            // outcome's text, when present, becomes the skip reason.
            QueueConfig config = new QueueSweepService().Prepare(pcc, manual, manual ? "HUMAN" : "TIMER", out prepOutcome);
            if (config == null)
                return LdOutcome.Skip(prepOutcome == null ? "queue-config unavailable" : prepOutcome.Text);
            // Zero or negative means no scratch queue is configured, so the pass stops rather than
            // issue a placement.
            if (config.ScratchQueue <= 0)
                return LdOutcome.Skip("no LD scratch queue nominated for this PCC — set one on DESK 385");

            string windowStart = config.LdWindowStart, windowEnd = config.LdWindowEnd;
            // Both bounds are required; BuildLdCommand and CountViaDisplay parse them as dates.
            if (windowStart.Length == 0 || windowEnd.Length == 0) return LdOutcome.Skip("server did not supply an LD window");
            int queue = config.ScratchQueue;

            // ---- 1. pre-clear ---------------------------------------------------------
            ClearResult pre = ClearScratchQueue(factory, queue, "pre");
            // A failed pre-clear aborts the pass. A remove error partway through a clear sets
            // Error but not Failed, so it does not stop the pass.
            if (pre.Failed) return LdOutcome.Skip("pre-clear failed — " + pre.Error);

            // ---- 2. issue LD for the whole window -------------------------------------
            DateTime segFrom = DateTime.Today;
            // segFrom and segTo are computed once and reused for placement, display count and
            // post, so the three agree even if the pass runs past midnight.
            DateTime segTo = DateTime.Today.AddDays(SegmentWindowDays);

            string cmd = BuildLdCommand(windowStart, windowEnd, segFrom, segTo, queue);
            // Null means one of the window bounds did not parse as a date.
            if (cmd == null) return LdOutcome.Skip("could not format the LD window (" + windowStart + ".." + windowEnd + ")");

            int commandReported;
            string error;
            // commandReported is the GDS's own count from the confirmation line, or 0 when the
            // reply says no matching booking files.
            bool placed = PlaceToQueue(factory, cmd, queue, out commandReported, out error);
            if (!placed) return LdOutcome.Skip("LD placement failed — " + error);

            // ---- 3. enumerate (READ-ONLY) ---------------------------------------------
            var rows = new List<JObject>();
            bool complete;
            // rows receives one JObject per distinct locator; complete comes back true only when
            // the walk ended because the GDS reported no more rows.
            if (!Enumerate(factory, queue, rows, out complete, out error))
            {
                // The placement has already filled the queue, so it is emptied before bailing out;
                // this clear result is not inspected.
                ClearScratchQueue(factory, queue, "post-error");
                return LdOutcome.Skip("enumeration failed — " + error);
            }

            // ---- 4. cross-check the placement -----------------------------------------
            int displayCount = CountViaDisplay(factory, windowStart, windowEnd, segFrom, segTo);
            // A value of -1 means the display count was unreadable, and the check is skipped.
            // Example: the display reports 300 matches but the placement reported 257, so the
            // window was not fully placed and absences cannot be derived.
            if (displayCount >= 0 && displayCount > commandReported)
            {
                DiagnosticLog.Warn("LdReconcile.truncated", "the LD criteria match " + displayCount + " booking file(s) but only " + commandReported + " reached the queue — snapshot posted as INCOMPLETE so the server cannot derive absence from a partial window", new { matched = displayCount, placed = commandReported, queue });
                complete = false;
            }
            // Example: 257 placed but 250 distinct locators enumerated (page cap, blank or
            // duplicate locators dropped) marks the snapshot incomplete.
            bool countsAgree = commandReported == rows.Count;
            if (!countsAgree)
            {
                DiagnosticLog.Warn("LdReconcile.countMismatch", "placement reported " + commandReported + " booking file(s) but " + rows.Count + " distinct locator(s) enumerated — snapshot posted as INCOMPLETE so the server cannot derive absence from it", new { placed = commandReported, enumerated = rows.Count, queue });
                complete = false;
            }

            // ---- 5. post --------------------------------------------------------------
            var api = new SalesApiClient();
            // complete tells the server whether locators missing from rows may be treated as
            // absences; segment dates go in invariant yyyy-MM-dd form.
            LdSnapshotResult posted = api.PostLdSnapshot(pcc, windowStart, windowEnd,
                segFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                segTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), complete, rows);

            // ---- 6. post-clear ---------------------------------------------------------
            ClearResult post = ClearScratchQueue(factory, queue, "post");

            // The post-clear above runs whatever the post returned, and its result is only logged
            // and passed on. Attribution then uses the locators named in the post reply and
            // returns the count the server accepted, or 0.
            int attributed = AttributeCreators(factory, pcc, posted.AttributeLocators);

            sw.Stop();
            // One structured summary line per pass, combining placement, enumeration, both clears
            // and the server's counts.
            DiagnosticLog.Info("LdReconcile.pass", new
            {
                pcc,
                queue,
                window = windowStart + ".." + windowEnd,
                cmd,
                placed = commandReported,
                displayCount,
                enumerated = rows.Count,
                countsAgree,
                complete,
                preCleared = pre.Removed,
                postCleared = post.Removed,
                postOk = posted.Ok,
                gdsOnly = posted.GdsOnly,
                deadInLorrefen = posted.DeadInLorrefen,
                missingFromGds = posted.MissingFromGds,
                resolved = posted.Resolved,
                attributeLocators = posted.AttributeLocators.Count,
                attributed,
                ms = sw.ElapsedMilliseconds
            });
            // Ran is returned even when the post failed; the outcome text then carries the
            // failure.
            return LdOutcome.Ran(commandReported, rows.Count, complete, posted, pre.Removed, post.Removed,
                sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// LD/ALL/C{from}*{to}/{segFrom}*{segTo}-Q/{queue}: the booking-file window plus the
        /// segment window, placed onto the scratch queue. Null when either window bound does not parse.
        /// </summary>
        private static string BuildLdCommand(string isoStart, string isoEnd, DateTime segFrom, DateTime segTo, int queue)
        {
            DateTime start, end;
            // Both bounds parse in the invariant culture. Example with queue 49: start 3JAN, end
            // 28FEB, segment 10MAR to 6MAR gives LD/ALL/C3JAN*28FEB/10MAR*6MAR-Q/49.
            if (!DateTime.TryParse(isoStart, CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) return null;
            if (!DateTime.TryParse(isoEnd, CultureInfo.InvariantCulture, DateTimeStyles.None, out end)) return null;
            return "LD/ALL/C" + Gds(start) + "*" + Gds(end) + "/" + Gds(segFrom) + "*" + Gds(segTo)
                + "-Q/" + queue.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same criteria as the placement, issued as a display to read the GDS's own match count.
        /// Returns -1 whenever the count cannot be read.
        /// </summary>
        private static int CountViaDisplay(GalileoDesktopFactory factory, string isoStart, string isoEnd, DateTime segFrom, DateTime segTo)
        {
            DateTime start, end;
            if (!DateTime.TryParse(isoStart, CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) return -1;
            if (!DateTime.TryParse(isoEnd, CultureInfo.InvariantCulture, DateTimeStyles.None, out end)) return -1;
            // Matches BuildLdCommand except for the -D suffix in place of -Q/queue, so it must be
            // kept in step with those criteria.
            string cmd = "LD/ALL/C" + Gds(start) + "*" + Gds(end) + "/" + Gds(segFrom) + "*" + Gds(segTo) + "-D";
            try
            {
                ReadOnlyCollection<string> rows = factory.SendTerminalCommand(cmd);
                if (rows == null) return -1;
                foreach (string line in rows)
                {
                    if (line == null) continue;
                    // An explicit no-match reply is a real count of 0, distinct from -1 for
                    // unreadable.
                    if (line.IndexOf("NO MATCHING BOOKING FILES", StringComparison.OrdinalIgnoreCase) >= 0) return 0;
                    var m = DisplayCountRx.Match(line);
                    int n;
                    // The first line carrying a parsable count wins; later lines are not examined.
                    if (m.Success && int.TryParse(m.Groups[1].Value, out n)) return n;
                }
                DiagnosticLog.Warn("LdReconcile.displayCount", "no B.F. COUNT in the display response", new { cmd });
                return -1;
            }
            catch (Exception ex)
            {
                // Exceptions never propagate from here; the caller treats -1 as no cross-check.
                DiagnosticLog.Warn("LdReconcile.displayCount", "display count unavailable — " + ex.Message, new { cmd });
                return -1;
            }
        }

        /// <summary>
        /// Day of month without padding followed by the upper-case invariant month abbreviation,
        /// e.g. day 7 in September gives 7SEP; no year is included.
        /// </summary>
        private static string Gds(DateTime d)
        {
            return d.Day.ToString(CultureInfo.InvariantCulture) + d.ToString("MMM", CultureInfo.InvariantCulture).ToUpperInvariant();
        }

        /// <summary>
        /// Place the LD result onto the scratch queue and read the GDS's own confirmation.
        /// Every line is logged raw, and the count is parsed out of the confirmation line
        /// ("257 BOOKING FILES ON QUEUE 49").
        /// </summary>
        private static bool PlaceToQueue(GalileoDesktopFactory factory, string cmd, int queue, out int placed, out string error)
        {
            // Outs are preset so every return path leaves them defined.
            placed = 0;
            error = null;
            ReadOnlyCollection<string> rows;
            try
            {
                rows = factory.SendTerminalCommand(cmd);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DiagnosticLog.Error("LdReconcile.place", ex, new { cmd });
                return false;
            }
            var raw = new List<string>();
            // Null lines become empty strings so the raw log keeps the GDS line count intact.
            if (rows != null) foreach (var line in rows) raw.Add(line ?? string.Empty);
            DiagnosticLog.Info("LdReconcile.place", new { cmd, lines = raw.Count, raw });

            // confirm the placement actually landed on OUR queue before trusting it
            foreach (var line in raw)
            {
                if (line == null) continue;
                // Checked per line before the count regex; a no-match reply counts as success with
                // 0 placed.
                if (line.IndexOf("NO MATCHING BOOKING FILES", StringComparison.OrdinalIgnoreCase) >= 0)
                { placed = 0; return true; }   // nothing in GDS, not a failure
                var m = PlacedCountRx.Match(line);
                int n;
                if (m.Success && int.TryParse(m.Groups[1].Value, out n))
                {
                    // queue number is best-effort: trust the count, note the queue when it reads
                    int q;
                    // A line whose queue number parses and differs from ours is not accepted, and
                    // scanning moves on to later lines; only when that number fails to parse is
                    // the count taken without the queue check.
                    if (!int.TryParse(m.Groups[2].Value, out q) || q == queue) { placed = n; return true; }
                }
            }
            // Reached when no line confirmed a count for this queue, including an empty or null
            // reply.
            error = "no queued-count confirmation in the response";
            return false;
        }

        /// <summary>
        /// Walk the placed queue page by page, read-only: ListBookingFilesOnQueue leaves each
        /// file on the queue. The walk stops when the GDS reports no more rows or at PageCap;
        /// only the former counts as complete.
        /// </summary>
        private static bool Enumerate(GalileoDesktopFactory factory, int queue,
            List<JObject> rows, out bool complete, out string error)
        {
            complete = false;
            error = null;
            // Case-insensitive dedupe, so a locator returned on more than one page is emitted
            // once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool more = false;
            bool first = true;
            int pages = 0;
            do
            {
                ReadOnlyCollection<Travelport.TravelData.QueueBookingFile> batch;
                try
                {
                    // The third argument is false on the first call and true on every later call;
                    // more reports whether the GDS has further rows.
                    batch = factory.ListBookingFilesOnQueue(queue, out more, !first);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    DiagnosticLog.Error("LdReconcile.enumerate", ex, new { queue, pages });
                    // Any exception aborts the walk; the caller discards rows when this returns
                    // false.
                    return false;
                }
                pages++;
                if (batch != null)
                {
                    foreach (var bfile in batch)
                    {
                        if (bfile == null) continue;
                        var locator = (bfile.RecordLocator ?? string.Empty).Trim();
                        // Blank locators are dropped and never count toward the enumerated total.
                        if (locator.Length == 0) continue;
                        if (seen.Add(locator))
                        {
                            var o = new JObject();
                            o["locator"] = locator;
                            var tn = (bfile.TravelerName ?? string.Empty).Trim();
                            // traveler_name and travel_date are optional fields, added only when
                            // present.
                            if (tn.Length > 0) o["traveler_name"] = tn;
                            try
                            {
                                var td = bfile.TravelDate;
                                // default(DateTime) is treated as no date; the surrounding try
                                // keeps a failing TravelDate read from losing the locator itself.
                                if (td.HasValue && td.Value != default(DateTime))
                                    o["travel_date"] = td.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            }
                            catch { }
                            rows.Add(o);
                        }
                    }
                }
                first = false;
            } while (more && pages < PageCap);
            // If the loop ended at PageCap with more still true, complete stays false.
            complete = !more;
            return true;
        }

        /// <summary>
        /// Who actually booked: each locator the server asks about is retrieved in a spare work
        /// area, and its creator sign-on, stripped of the owning PCC, is posted as initials.
        /// Skips entirely when no spare work area is free, so the consultant's PNR is never displaced.
        /// </summary>
        private int AttributeCreators(GalileoDesktopFactory factory, string pcc, IList<string> locators)
        {
            if (locators == null || locators.Count == 0) return 0;
            var sw = Stopwatch.StartNew();
            // The active area is captured first so it can be restored in finally; PickSpareArea
            // excludes it from the candidates.
            string priorArea = ActiveAreaName(factory);
            string spareArea = PickSpareArea(factory, priorArea);
            bool moved = false;
            var items = new List<JObject>();
            var skipped = new List<string>();
            try
            {
                if (spareArea.Length > 0)
                {
                    string aerr;
                    Invoke(factory, "ChangeWorkArea", new[] { typeof(string) }, new object[] { spareArea }, out aerr);
                    // Only a hop that returned no error counts as moved; without a move no booking
                    // file is retrieved at all.
                    moved = aerr == null;
                }
                if (!moved)
                {
                    DiagnosticLog.Warn("LdReconcile.attribute", "no spare work area — skipping attribution rather than displacing the consultant's PNR", null);
                    return 0;
                }
                foreach (string locator in locators)
                {
                    if (string.IsNullOrEmpty(locator)) continue;
                    // Checked before each retrieval, counting successes and skips together.
                    if (items.Count + skipped.Count >= AttributeCap) break;

                    string rerr;
                    // A retrieval error or null result skips the locator rather than stopping the
                    // loop.
                    object bf = Invoke(factory, "RetrieveBookingFile",
                        new[] { typeof(string) }, new object[] { locator }, out rerr);
                    if (rerr != null || bf == null)
                    {
                        skipped.Add(locator);
                        continue;
                    }
                    string owningPcc = BookingSyncService.BfString(bf, "OwningAgencyPcc");
                    string creatorSign = BookingSyncService.BfString(bf, "CreatorSignOn");
                    // StripPccPrefix removes the owning PCC from the creator sign-on, leaving the
                    // part checked as initials.
                    string initials = BookingSyncService.StripPccPrefix(creatorSign, owningPcc);
                    if (string.IsNullOrEmpty(initials))
                    {
                        skipped.Add(locator);
                    }
                    else if (!LooksLikeAgentInitials(initials, owningPcc))
                    {
                        // Signs that are too long, contain punctuation or still start with the PCC
                        // are logged and skipped rather than posted.
                        DiagnosticLog.Warn("LdReconcile.attribute", "creator sign not in the expected office+initials shape — not attributing", new { locator, rawSign = creatorSign, initials, owningPcc });
                        skipped.Add(locator);
                    }
                    else
                    {
                        var item = new JObject();
                        item["record_locator"] = locator;
                        item["initials"] = initials;
                        if (!string.IsNullOrEmpty(owningPcc)) item["owning_pcc"] = owningPcc;
                        items.Add(item);
                        DiagnosticLog.Info("LdReconcile.attribute.creator", new { locator, creatorSign, initials, owningPcc });
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, but items gathered before it are still posted
                // below.
                DiagnosticLog.Warn("LdReconcile.attribute", "aborted — " + ex.Message, null);
            }
            finally
            {
                // Restore runs only when the hop succeeded and the prior name is known; a failed
                // restore is logged, not thrown.
                if (moved && priorArea.Length > 0)
                {
                    string aerr2;
                    Invoke(factory, "ChangeWorkArea", new[] { typeof(string) }, new object[] { priorArea }, out aerr2);
                    if (aerr2 != null) DiagnosticLog.Error("LdReconcile.attribute", new Exception("could not restore work area " + priorArea + " — " + aerr2), null);
                }
            }
            int attributed = 0;
            if (items.Count > 0)
            {
                LdAttributionResult ar = new SalesApiClient().PostLdAttribution(pcc, items);
                // A failed post counts as zero attributed.
                attributed = ar.Ok ? ar.Attributed : 0;
                if (!ar.Ok) DiagnosticLog.Warn("LdReconcile.attribute", "post failed — " + ar.ErrorMessage, null);
            }
            sw.Stop();
            DiagnosticLog.Info("LdReconcile.attribute", new { pcc, requested = locators.Count, sent = items.Count, skippedCount = skipped.Count, skipped, attributed, ms = sw.ElapsedMilliseconds });
            return attributed;
        }

        /// <summary>
        /// Accepts an alphanumeric sign that is all digits or at most three characters and does not
        /// start with the owning PCC. Examples: AB passes, 1234 passes, ABCD fails on length, A-B
        /// fails on the hyphen.
        /// </summary>
        private static bool LooksLikeAgentInitials(string sign, string owningPcc)
        {
            if (string.IsNullOrEmpty(sign)) return false;
            if (owningPcc.Length > 0 && sign.StartsWith(owningPcc, StringComparison.OrdinalIgnoreCase)) return false;
            bool allDigits = true;
            foreach (char c in sign)
            {
                if (!char.IsLetterOrDigit(c)) return false;
                if (!char.IsDigit(c)) allDigits = false;
            }
            return allDigits || sign.Length <= 3;
        }

        // ------------- scratch-queue hygiene ---------------------------------------------

        /// <summary>
        /// Sign in to the scratch queue and remove booking files one by one until it is empty,
        /// a remove fails, or ClearCap is reached. Runs in a spare work area when one is free.
        /// </summary>
        private ClearResult ClearScratchQueue(GalileoDesktopFactory factory, int queue, string phase)
        {
            var result = new ClearResult();
            var sw = Stopwatch.StartNew();
            string priorArea = ActiveAreaName(factory);
            string spareArea = PickSpareArea(factory, priorArea);
            bool moved = false;
            try
            {
                // Unlike attribution, clearing goes ahead in the consultant's area when no spare
                // area is free or the hop fails.
                if (spareArea.Length > 0)
                {
                    string aerr;
                    Invoke(factory, "ChangeWorkArea", new[] { typeof(string) }, new object[] { spareArea }, out aerr);
                    moved = aerr == null;
                    if (!moved)
                        DiagnosticLog.Warn("LdReconcile.clear", "work-area hop unavailable (" + aerr + ") — clearing in the consultant's area", null);
                }
                else
                {
                    DiagnosticLog.Warn("LdReconcile.clear", "no spare work area — clearing in the consultant's area", null);
                }

                string serr;
                // A sign-in error marks the clear Failed; otherwise the returned object is the
                // current booking file, whose locator starts the removal loop.
                object current = Invoke(factory, "QueueSignIn", new[] { typeof(int) }, new object[] { queue }, out serr);
                if (serr != null)
                {
                    result.Failed = true;
                    result.Error = serr;
                    return result;
                }
                string locator = LocatorOf(current);
                var removed = new List<string>();
                try
                {
                    // Each remove returns the next current file. The loop ends when LocatorOf
                    // yields empty, a remove reports an error, or ClearCap removals are done.
                    while (locator.Length > 0 && removed.Count < ClearCap)
                    {
                        string rerr;
                        object next = Invoke(factory, "QueueRemoveCurrentBookingFile", Type.EmptyTypes, new object[0], out rerr);
                        if (rerr != null)
                        {
                            result.Error = rerr;
                            break;
                        }
                        removed.Add(locator);
                        locator = LocatorOf(next);
                    }
                    // CapHit is set only when removals stopped at the cap with a locator still
                    // current.
                    result.CapHit = locator.Length > 0 && removed.Count >= ClearCap;
                }
                finally
                {
                    string oerr;
                    // Sign-out runs even if removal throws; its error is not recorded.
                    Invoke(factory, "QueueSignOut", Type.EmptyTypes, new object[0], out oerr);
                }
                result.Removed = removed.Count;
                sw.Stop();
                DiagnosticLog.Info("LdReconcile.clear", new { phase, queue, removedCount = removed.Count, capHit = result.CapHit, removed, moved, priorArea, spareArea, ms = sw.ElapsedMilliseconds, error = result.Error });
                return result;
            }
            catch (Exception ex)
            {
                // An exception outside Invoke ends the clear as Failed; the finally below still
                // restores the work area.
                DiagnosticLog.Error("LdReconcile.clear", ex, new { phase, queue });
                result.Failed = true;
                result.Error = ex.Message;
                return result;
            }
            finally
            {
                // As in AttributeCreators, restore happens only after a successful hop and with a
                // known prior area.
                if (moved && priorArea.Length > 0)
                {
                    string rerr2;
                    Invoke(factory, "ChangeWorkArea", new[] { typeof(string) }, new object[] { priorArea }, out rerr2);
                    if (rerr2 != null) DiagnosticLog.Error("LdReconcile.clear", new Exception("could not restore work area " + priorArea + " — " + rerr2), null);
                }
            }
        }

        /// <summary>
        /// Trimmed, upper-cased active area name, or empty when session info is unavailable; an
        /// empty name disables the restore step in both callers.
        /// </summary>
        private static string ActiveAreaName(GalileoDesktopFactory factory)
        {
            try
            {
                Travelport.TravelData.SessionInformation info = factory.GetSessionInformation();
                if (info == null || info.ActiveArea == null) return string.Empty;
                return (info.ActiveArea.Name ?? string.Empty).Trim().ToUpperInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Picks the first named area that is not the active one, holds no current PNR data and is
        /// not suspended. Returns empty when none qualifies or session info throws.
        /// </summary>
        private static string PickSpareArea(GalileoDesktopFactory factory, string activeName)
        {
            try
            {
                Travelport.TravelData.SessionInformation info = factory.GetSessionInformation();
                if (info == null || info.Areas == null) return string.Empty;
                foreach (Travelport.TravelData.SessionAreaInformation area in info.Areas)
                {
                    if (area == null) continue;
                    string name = (area.Name ?? string.Empty).Trim();
                    if (name.Length != 0
                        && !string.Equals(name, activeName, StringComparison.OrdinalIgnoreCase)
                        && !area.CurrentPnrHaveData && !area.AreaSuspended)
                        return name.ToUpperInvariant();
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads RecordLocator by reflection so any returned booking-file type works; empty means
        /// no file, which ends the clear loop.
        /// </summary>
        private static string LocatorOf(object bookingFile)
        {
            if (bookingFile == null) return string.Empty;
            try
            {
                PropertyInfo prop = bookingFile.GetType().GetProperty("RecordLocator");
                if (prop == null) return string.Empty;
                object value = prop.GetValue(bookingFile, null);
                return value == null ? string.Empty : (value.ToString() ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Calls a public method by exact name and parameter types and reports problems through
        /// error instead of throwing: ABSENT when the method is missing, the inner exception's
        /// message when the call throws. A null return with null error is normal for void methods,
        /// so callers test error, not the result.
        /// </summary>
        private static object Invoke(object target, string member, Type[] sig, object[] args, out string error)
        {
            error = null;
            try
            {
                MethodInfo method = target.GetType().GetMethod(member, sig);
                if (method == null)
                {
                    error = "ABSENT: " + member;
                    return null;
                }
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                error = member + " threw: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                error = member + " reflect-error: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Failed marks a sign-in error or an exception, while Error alone can also come from a
        /// remove that stopped the loop.
        /// </summary>
        private class ClearResult
        {
            public int Removed;
            public bool CapHit;
            public bool Failed;
            public string Error;
        }
    }

    /// <summary>
    /// DidRun is false for every skip; Text is the single line describing the pass.
    /// </summary>
    internal class LdOutcome
    {
        public bool DidRun;
        public string Text;

        public static LdOutcome Skip(string why)
        {
            return new LdOutcome { DidRun = false, Text = "Lorrefen LD reconcile: skipped — " + why };
        }

        /// <summary>
        /// Example: 10 locators with 2 GDS-only, 1 dead, 0 missing, 0 resolved and complete gives
        /// "...10 booking file(s) — 2 new to Lorrefen, 1 to cancel, 0 missing from GDS [..ms]". A
        /// null or failed post replaces the counts with POST FAILED and the error.
        /// </summary>
        public static LdOutcome Ran(int placed, int locators, bool complete, LdSnapshotResult posted,
                                    int preCleared, int postCleared, long ms)
        {
            string msg;
            if (posted == null || !posted.Ok)
                msg = "Lorrefen LD reconcile: " + locators + " booking file(s) — POST FAILED: " + (posted == null ? "no response" : posted.ErrorMessage);
            else
                msg = "Lorrefen LD reconcile: " + locators + " booking file(s) — " + posted.GdsOnly + " new to Lorrefen, "
                    + posted.DeadInLorrefen + " to cancel, " + posted.MissingFromGds + " missing from GDS"
                    + (posted.Resolved > 0 ? ", " + posted.Resolved + " resolved" : string.Empty)
                    + (complete ? string.Empty : " (partial — absence checks skipped)");
            // Files removed before placement are reported only when the pre-clear removed at least
            // one.
            if (preCleared > 0) msg += " [pre-cleared " + preCleared + " stale]";
            msg += " [" + ms + "ms]";
            return new LdOutcome { DidRun = true, Text = msg };
        }
    }
}
