/*
 * Runs the #FDQPROBE diagnostic modes against the desktop travel SDK. Run splits the argument into
 * a mode word and a remainder, sends it to one probe, and brackets that probe with two work-area
 * snapshots whose comparison is reported as WA CLEAN or WA DISTURBED. Most probes reach the SDK
 * through reflection, with Call for methods and Prop for properties, so a member missing from the
 * loaded build becomes an "ABSENT" error string instead of a load failure. Terminal probes must
 * pass an allowlist of display prefixes. LDQ and QCLEAR, which write to a queue, are pinned to the
 * scratch-queue constant, and QCLEAR's queue calls go through ScratchQueueCall, which checks the
 * signedInScratchQueue field held between sign-in and sign-out. Each probe writes its full detail
 * to DiagnosticLog and returns a one-line summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using Lorrefen.Frontdesk.Common;
using Lorrefen.TravMis.Common;
using Lorrefen.Frontdesk.DataLayer;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// Diagnostic probes behind #FDQPROBE. Each mode logs its findings in full and
    /// returns a one-line summary; the work area is snapshotted before and after.
    /// </summary>
    internal class QueueProbeService
    {
        /// <summary>
        /// Upper bound on LBF pages. A larger request is clamped down to it and a smaller one is
        /// used as given. A request of 0 or less still fetches one page, because the paging loop is
        /// do-while.
        /// </summary>
        private const int LbfPageCap   = 3;
        /// <summary>
        /// MDCAP page count when none is given. An explicit count is clamped to 1..MdPageCapMax, so
        /// 40 becomes 25 and 0 becomes 1.
        /// </summary>
        private const int MdPageCapDefault   = 10;
        /// <summary>
        /// Also serves as QCLEAR's ceiling on the number of entries it will walk or remove.
        /// </summary>
        private const int MdPageCapMax       = 25;

        /// <summary>
        /// The single queue number this service will ever sign into or write to.
        /// A literal with no UI on purpose: a configurable scratch queue is a scratch
        /// queue an agent can point at a consultant's work.
        /// </summary>
        private const int ScratchQueue       = 90;

        // Matches TerminalPaging.MoreIndicator for the PAGED mode.
        private const string MoreIndicator = ")>";

        // Commands ProbeTerminal will put on the wire. HMPR, LD/, * and QC are
        // displays; OP and MD only scroll an already-open listing. Everything
        // else is rejected rather than trusted to stay harmless.
        private static readonly string[] DisplayOnlyPrefixes =
        {
            "HMPR", "LD/", "*", "QC", "OP", "MD"
        };

        /// <summary>
        /// Parses '&lt;mode&gt; &lt;rest&gt;' from the raw argument. Only the first space splits,
        /// and the mode is upper-cased, so 'lbf 12 2' gives mode LBF and rest '12 2'. A probe
        /// exception is logged and becomes the reply, so the closing snapshot and timing still run.
        /// The usage reply returns straight from the switch, which skips the second snapshot and
        /// the drift log entry.
        /// </summary>
        public string Run(string args)
        {
            // Without a factory nothing can be probed, so the method stops before any snapshot is
            // taken.
            var factory = Helper.GetDesktopFactory();
            if (factory == null)
                return "Lorrefen QProbe: no Galileo desktop factory — are you signed in?";

            // Null args are treated as empty. An empty mode matches no case and falls through to
            // the usage text.
            string trimmed = (args ?? string.Empty).Trim();
            string mode = trimmed;
            string rest = string.Empty;
            // After Trim the text cannot begin with a space. The index is therefore either -1,
            // leaving the whole text as the mode with rest empty, or a real split point.
            int space = trimmed.IndexOf(' ');
            if (space > 0)
            {
                mode = trimmed.Substring(0, space);
                rest = trimmed.Substring(space + 1).Trim();
            }
            mode = mode.ToUpperInvariant();

            // Taken before the switch, so any change the probe makes to the PCC, area, agent or
            // open PNR shows up as drift afterwards.
            string wa0 = SnapshotWorkArea(factory);
            string reply;
            var sw = Stopwatch.StartNew();
            try
            {
                switch (mode)
                {
                    // WA does no SDK work of its own. The before and after snapshots logged below
                    // are its whole output.
                    case "WA":   reply = "work area logged"; break;
                    case "LQ":   reply = ProbeListQueues(factory, rest); break;
                    case "LBF":  reply = ProbeListBookingFiles(factory, rest); break;
                    // Modifiers are glued onto HMPR with no separator, so 'HMPR 12' sends HMPR12,
                    // which still passes the HMPR prefix check.
                    case "HMPR": reply = ProbeTerminal(factory, ("HMPR" + rest).Trim(), "HMPR"); break;
                    case "LD":   reply = ProbeLd(factory, rest); break;
                    case "PAGED": reply = ProbePaged(factory, rest); break;
                    case "MDCAP": reply = ProbeMdLoop(factory, rest); break;
                    // CMD sends the remainder exactly as typed, but ProbeTerminal still applies
                    // the display-only allowlist and the -Q rejection to it.
                    case "CMD":  reply = ProbeTerminal(factory, rest, "CMD"); break;
                    case "SESS": reply = ProbeSession(factory, rest); break;
                    case "THREAD": reply = ProbeThreadAffinity(factory, rest); break;
                    case "ATTR":  reply = ProbeAttribution(factory, rest); break;
                    case "XML":   reply = ProbeNativeXml(factory, rest); break;
                    case "AREAS": reply = ProbeAreas(factory); break;
                    case "HOP":   reply = ProbeHop(factory, rest); break;
                    case "LDQ":   reply = ProbeLdToQueue(factory, rest); break;
                    case "QCLEAR": reply = ProbeQueueClear(factory, rest); break;
                    default:
                        // Any unrecognised mode, including an empty one, returns here without the
                        // closing snapshot.
                        return "Lorrefen QProbe usage: #FDQPROBE WA | LQ [pcc] | LBF <q> [pages]"
                             + " | HMPR [mods] | LD <criteria> | PAGED <cmd> | MDCAP [pages] <cmd>"
                             + " | CMD <raw> | SESS [BEGIN] | THREAD [q] | ATTR"
                             + " | XML [TID|TIDX|ETR] [pax] | AREAS | HOP [area] | LDQ <criteria>"
                             + " | QCLEAR [n] [REMOVE]";
                }
            }
            catch (Exception ex)
            {
                // The log tag carries the mode, so failures from different probes can be told
                // apart in the log.
                DiagnosticLog.Error("QProbe." + mode, ex);
                // The exception message becomes the reply, so Run itself does not throw for a
                // failing probe.
                reply = "error — " + ex.Message;
            }
            sw.Stop();

            string wa1 = SnapshotWorkArea(factory);
            // The two formatted snapshot strings are compared ordinally. Any difference, including
            // a snapshot-error text on only one side, counts as disturbed.
            string drift = string.Equals(wa0, wa1, StringComparison.Ordinal)
                ? "WA CLEAN"
                : "WA DISTURBED";
            // The full before and after strings are logged with the drift verdict, because the
            // reply carries only the verdict.
            DiagnosticLog.Info("QProbe." + mode + ".wa",
                new { Before = wa0, After = wa1, Drift = drift, Ms = sw.ElapsedMilliseconds });

            // The reply always carries the drift flag and the elapsed milliseconds, so the
            // operator sees both without opening the log.
            return "Lorrefen QProbe " + mode + ": " + reply
                + " [" + drift + ", " + sw.ElapsedMilliseconds + "ms] → travmis.log";
        }

        // ── Snapshot ─────────────────────────────────────────────────────────

        private static string SnapshotWorkArea(GalileoDesktopFactory factory)
        {
            // Builds one comparable line from the factory's PCC, or the active area's AgentPcc
            // when the factory reports none, plus the active area's name, agent sign-on and PNR
            // state. Prop and Str turn missing members into empty fields. Any other failure
            // becomes a snapshot-error string, so Run never throws from here.
            try
            {
                var si = factory.GetSessionInformation();
                // A null session object gives a fixed marker string, so two null reads still
                // compare equal and report clean.
                if (si == null) return "no-session-info";
                object active = Prop(si, "ActiveArea");
                string pcc = Str(Prop(factory, "Pcc"));
                // Falls back to the area's AgentPcc only when the factory-level Pcc property is
                // missing or empty.
                if (pcc.Length == 0) pcc = Str(Prop(active, "AgentPcc"));
                return "pcc=" + pcc
                    + " area=" + Str(Prop(active, "Name"))
                    + " agent=" + Str(Prop(active, "SignOnIdentifier"))
                    + " pnrData=" + Str(Prop(active, "CurrentPnrHaveData"))
                    + " pnrPax=" + Str(Prop(active, "PnrFirstPassengerName"));
            }
            catch (Exception ex)
            {
                return "snapshot-error: " + ex.Message;
            }
        }

        // ── Modes ────────────────────────────────────────────────────────────

        /// <summary>
        /// Is ListQueues(pcc) per-PCC? Huge live volume — logged, not shown.
        /// </summary>
        private string ProbeListQueues(GalileoDesktopFactory factory, string pcc)
        {
            // With no PCC argument the parameterless ListQueues overload is invoked. Otherwise the
            // string overload is invoked with the PCC upper-cased. Either overload may be missing,
            // in which case Call returns null along with an ABSENT or threw message.
            string err;
            var resp = string.IsNullOrEmpty(pcc)
                ? Call(factory, "ListQueues", Type.EmptyTypes, new object[] { }, out err)
                : Call(factory, "ListQueues", new[] { typeof(string) },
                       new object[] { pcc.ToUpperInvariant() }, out err);
            // A null response ends the probe here, with the error text logged as a warning and
            // returned as the reply.
            if (resp == null)
                return LogAbsent("LQ", err);

            // ErrorMessage on the response object is reported next to the count rather than
            // treated as a failure.
            string respError = Str(Prop(resp, "ErrorMessage"));
            // Items, Categories and DateRanges are each read as a plain IEnumerable. A missing or
            // non-enumerable member just yields an empty list at that level instead of an
            // exception.
            var items = Prop(resp, "Items") as IEnumerable;
            int count = 0;
            var queues = new List<object>();
            if (items != null)
                foreach (object it in items)
                {
                    // Counted separately from queues.Count so the log records the number of items
                    // actually enumerated.
                    count++;
                    var cats = new List<object>();
                    var categoriesEnum = Prop(it, "Categories") as IEnumerable;
                    if (categoriesEnum != null)
                        foreach (object cat in categoriesEnum)
                        {
                            var ranges = new List<object>();
                            var rangesEnum = Prop(cat, "DateRanges") as IEnumerable;
                            if (rangesEnum != null)
                                foreach (object dr in rangesEnum)
                                    ranges.Add(new
                                    {
                                        RangeName = Str(Prop(dr, "Name")),
                                        Number = Str(Prop(dr, "Number")),
                                        PnrCount = Str(Prop(dr, "PnrCount"))
                                    });
                            // Each category carries its own date ranges. A queue's whole breakdown
                            // is therefore a three-level tree of queue, category and range.
                            cats.Add(new
                            {
                                Code = Str(Prop(cat, "Code")),
                                Name = Str(Prop(cat, "Name")),
                                PnrCount = Str(Prop(cat, "PnrCount")),
                                TotalPnrCount = Str(Prop(cat, "TotalPnrCount")),
                                DateRanges = ranges
                            });
                        }
                    // Every value is captured as a string through Str, so the anonymous objects
                    // log the same way whatever the SDK's property types are.
                    queues.Add(new
                    {
                        Pcc = Str(Prop(it, "Pcc")),
                        Number = Str(Prop(it, "Number")),
                        Name = Str(Prop(it, "Name")),
                        TotalPnrCountInQueues = Str(Prop(it, "TotalPnrCount")),
                        QueuePnrCount = Str(Prop(it, "QueuePnrCount")),
                        Categories = cats
                    });
                }

            // The category and date-range breakdown for every queue goes to the log,
            // not to the screen.
            DiagnosticLog.Info("QProbe.LQ",
                new { Pcc = pcc, Error = respError, ItemCount = count, Queues = queues });

            // For example, 14 items with error text E gives '14 queues (error: E)', and with no
            // error just '14 queues'.
            return count + " queues" + (respError.Length > 0 ? " (error: " + respError + ")" : string.Empty);
        }

        /// <summary>
        /// ListBookingFilesOnQueue(queue, out bool moreBookingFile, bool): does a queue
        /// hold more PNRs than one page returns?
        /// </summary>
        private string ProbeListBookingFiles(GalileoDesktopFactory factory, string rest)
        {
            // Tokens are split on spaces with empty entries dropped, so repeated spaces between
            // the queue and the page count are harmless.
            string[] parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int queue;
            // The queue number is mandatory. A non-integer first token gives the usage text before
            // any SDK call.
            if (parts.Length == 0 || !int.TryParse(parts[0], out queue))
                return "usage: LBF <queueNumber> [pages]";
            int cap = LbfPageCap;
            int requested;
            // A page count above LbfPageCap is clamped down to it. A non-numeric second token is
            // ignored, and the cap stays at LbfPageCap.
            if (parts.Length > 1 && int.TryParse(parts[1], out requested))
                cap = Math.Min(requested, LbfPageCap);

            // Describes the signature (int queue, out bool more, bool next). The out parameter is
            // declared with MakeByRefType so that reflection resolves that exact overload.
            var sigOut = new[] { typeof(int), typeof(bool).MakeByRefType(), typeof(bool) };
            int total = 0, errors = 0, pages = 0;
            bool more = false;
            bool pressNext = false;
            var rows = new List<object>();

            do
            {
                pages++;
                // The array is rebuilt for every page, because Invoke writes the out value back
                // into slot 1 of this array, which is read straight after the call.
                var args = new object[] { queue, false, pressNext };
                string err;
                var resp = Call(factory, "ListBookingFilesOnQueue", sigOut, args, out err)
                           as IEnumerable;
                // Only a null result that comes with an error aborts the probe. A null or
                // non-enumerable result with no error is treated as an empty page.
                if (resp == null && err != null)
                    return LogAbsent("LBF", err);

                // The more flag is read from the array after Invoke. If that slot does not hold a
                // bool it counts as false, which ends the loop.
                more = args[1] is bool && (bool)args[1];

                int pageRows = 0;
                if (resp != null)
                    foreach (object bf in resp)
                    {
                        pageRows++;
                        total++;
                        string cellError = Str(Prop(bf, "ErrorMessage"));
                        // A row with an ErrorMessage still counts toward the total and is logged
                        // in full, and it is also tallied separately.
                        if (cellError.Length > 0) errors++;
                        rows.Add(new
                        {
                            Page = pages,
                            RecordLocator = Str(Prop(bf, "RecordLocator")),
                            TravelerName = Str(Prop(bf, "TravelerName")),
                            TravelDate = Str(Prop(bf, "TravelDate")),
                            ErrorMessage = cellError
                        });
                    }

                // One log entry per page, so a queue whose more flag never clears can be seen page
                // by page.
                DiagnosticLog.Info("QProbe.LBF.page",
                    new { Queue = queue, Page = pages, Rows = pageRows, MoreFlag = more });

                // The first page passes false; every later page passes true.
                pressNext = true;
            }
            while (more && pages < cap);

            DiagnosticLog.Info("QProbe.LBF",
                new { Queue = queue, Pages = pages, Rows = total, Errors = errors,
                      MoreWhenStopped = more, Entries = rows });

            // For example, two pages with the flag still set at cap 2 give '… over 2 page(s), MORE
            // remain (cap 2)'. The error and MORE parts appear only when they apply.
            return total + " BFs on Q" + queue + " over " + pages + " page(s)"
                + (errors > 0 ? ", " + errors + " error rows" : string.Empty)
                + (more ? ", MORE remain (cap " + cap + ")" : string.Empty);
        }

        /// <summary>
        /// Display-only terminal command, gated by the allowlist above.
        /// </summary>
        private string ProbeTerminal(GalileoDesktopFactory factory, string cmd, string tag)
        {
            // The allowlist check runs on the whole command, trimmed and upper-cased. Any '-Q'
            // anywhere rejects it, even after an allowed prefix.
            if (!IsDisplayOnly(cmd))
                return "rejected — not on the display-only allowlist ("
                    + string.Join(",", DisplayOnlyPrefixes) + "; no -Q)";

            // The command goes straight to the factory's single-argument SendTerminalCommand,
            // without reflection.
            ReadOnlyCollection<string> lines =
                factory.SendTerminalCommand(cmd);

            // A null result counts as zero lines. The last line is what the summary shows, cut to
            // 40 characters.
            int n = lines == null ? 0 : lines.Count;
            string last = n > 0 ? lines[n - 1] : string.Empty;
            DiagnosticLog.Info("QProbe." + tag, new { Cmd = cmd, Lines = n, Last = last, Output = lines });
            return n + " lines for '" + cmd + "' (last: '" + Trunc(last, 40) + "')";
        }

        /// <summary>
        /// Does the paging overload of SendTerminalCommand follow the more
        /// indicator for us? Display-only, so it is safe to aim at anything.
        /// </summary>
        private string ProbePaged(GalileoDesktopFactory factory, string rest)
        {
            string cmd = rest.Trim();
            // Blank input gives usage before the allowlist check, because IsDisplayOnly would
            // reject it with a less helpful message.
            if (cmd.Length == 0)
                return "usage: PAGED <command…>";
            if (!IsDisplayOnly(cmd))
                return "rejected — not on the display-only allowlist";

            // The six arguments passed are the command, 'MD' as the scroll command, an empty
            // string, the more indicator, null and false. Of these, only the command changes
            // between runs.
            var sigWithTerms = new[]
            {
                typeof(string), typeof(string), typeof(string),
                typeof(string), typeof(string), typeof(bool)
            };
            string err;
            var result = Call(factory, "SendTerminalCommand", sigWithTerms,
                              new object[] { cmd, "MD", string.Empty, MoreIndicator, null, false },
                              out err);
            // If this overload is missing, the probe ends with the ABSENT text. A result that is
            // not enumerable is counted as zero lines.
            if (result == null && err != null)
                return LogAbsent("PAGED", err);

            var lines = new List<string>();
            var enumerable = result as IEnumerable;
            if (enumerable != null)
                foreach (object l in enumerable)
                    lines.Add(Str(l));

            DiagnosticLog.Info("QProbe.PAGED", new { Cmd = cmd, Terminator = MoreIndicator,
                                                   Lines = lines.Count, Output = lines });
            return lines.Count + " lines for paged '" + cmd + "'";
        }

        /// <summary>
        /// A hand-rolled MD loop: send the command, then a bare MD while the last
        /// line is the more indicator, up to a page cap. Display-only, so aim wherever.
        /// </summary>
        private string ProbeMdLoop(GalileoDesktopFactory factory, string rest)
        {
            string arg = rest.Trim();
            int pageCap = MdPageCapDefault;
            int space = arg.IndexOf(' ');
            int n;
            // A leading integer is taken as a page count only when more text follows it. 'MDCAP 5'
            // alone is treated as the command '5', which then fails the allowlist.
            if (space > 0 && int.TryParse(arg.Substring(0, space), out n))
            {
                // For example, 'MDCAP 40 *R' gives pageCap 25 and command '*R'. A count of 0 or
                // below becomes 1.
                pageCap = Math.Min(Math.Max(n, 1), MdPageCapMax);
                arg = arg.Substring(space + 1).Trim();
            }
            if (arg.Length == 0)
                return "usage: MDCAP [pages] <command…>";
            // Only the first command is checked here. Every later page sends a bare MD, which is
            // itself an allowed prefix.
            if (!IsDisplayOnly(arg))
                return "rejected — not on the display-only allowlist";

            var all = new List<string>();
            string previous = null;
            int pages = 0;
            // more starts as true so the first send always happens, and the stopping decision is
            // then left to each page.
            bool more = true;
            string cmd = arg;

            while (more && pages < pageCap)
            {
                // pages is incremented before the repeat check, so a page rejected as a repeat is
                // still counted.
                pages++;
                ReadOnlyCollection<string> result =
                    factory.SendTerminalCommand(cmd);

                var page = new List<string>();
                if (result != null)
                    foreach (string l in result)
                        page.Add(l);

                // If a page comes back identical to the previous one, the loop is
                // not advancing — say so rather than spinning.
                string pageText = string.Join("\n", page.ToArray());
                // The repeated page is not appended to the output. The loop stops with more still
                // true from the page before it.
                if (pageText == previous)
                {
                    DiagnosticLog.Info("QProbe.MDCAP.repeat",
                        new { Page = pages });
                    break;
                }
                // Only the immediately preceding page is remembered, so the check catches a stuck
                // screen but not a cycle of two pages.
                previous = pageText;

                all.AddRange(page);
                // Test the trimmed form of the last line.
                more = page.Count > 0 && page[page.Count - 1].Trim() == MoreIndicator;
                // From here on every request is a bare MD. The loop ends when the trimmed last
                // line is not the indicator, when the page cap is reached, or when a repeat is
                // detected.
                cmd = "MD";     // continuation is a bare MD
            }

            DiagnosticLog.Info("QProbe.MDCAP", new
            {
                Command = arg,
                Pages = pages,
                TotalLines = all.Count,
                Complete = !more,
                Lines = all
            });
            // The incomplete suffix appears whenever the last page still ended with the indicator.
            // A break on a repeated page also leaves more true, so that run gets the same suffix.
            return all.Count + " lines over " + pages + " page(s) for '" + arg + "'"
                + (more ? " (CAP HIT — incomplete)" : " (complete)");
        }

        /// <summary>
        /// Prepends 'LD/' after stripping every leading slash from the criteria, so 'LD
        /// /UTK/22DEC-D' and 'LD UTK/22DEC-D' send the same command. It then hands off to
        /// ProbeTerminal, whose allowlist also rejects criteria containing -Q.
        /// </summary>
        private string ProbeLd(GalileoDesktopFactory factory, string criteria)
        {
            // Empty or null criteria give usage before anything is sent.
            if (string.IsNullOrEmpty(criteria))
                return "usage: LD <criteria>  e.g. LD UTK/22DEC-D";
            string cmd = "LD/" + criteria.TrimStart('/');
            return ProbeTerminal(factory, cmd, "LD");
        }

        /// <summary>
        /// Which session members this DLL build exposes, the work areas of the
        /// current session, and (only when asked with BEGIN) what BeginSession returns.
        /// </summary>
        private string ProbeSession(GalileoDesktopFactory factory, string rest)
        {
            // Every candidate member is checked on the loaded build rather than assumed.
            var surface = new Dictionary<string, bool>();
            // A member counts as present if any public instance method has that name. Overloads
            // and parameter shapes are not checked.
            foreach (string name in new[] { "BeginSession", "SendNativeXmlRequestOnSession",
                                            "SendSessionedXmlRequest", "ChangeWorkArea",
                                            "GetSessionInformation" })
            {
                bool present = false;
                try
                {
                    foreach (MethodInfo m in factory.GetType().GetMethods(
                        BindingFlags.Public | BindingFlags.Instance))
                        if (m.Name == name) { present = true; break; }
                }
                catch { }
                // A reflection failure leaves the member recorded as absent rather than stopping
                // the survey.
                surface[name] = present;
            }

            var areas = new List<object>();
            string activeName = string.Empty;
            try
            {
                // A failure here is logged as a warning and the probe continues with an empty area
                // list. The member survey and any BEGIN attempt are still logged.
                var si = factory.GetSessionInformation();
                if (si != null)
                {
                    // Prop tolerates a null ActiveArea, so a missing active area yields an empty
                    // name rather than an exception.
                    activeName = Str(Prop(Prop(si, "ActiveArea"), "Name"));
                    var list = Prop(si, "Areas") as IEnumerable;
                    if (list != null)
                        foreach (object a in list)
                            areas.Add(new
                            {
                                Name = Str(Prop(a, "Name")),
                                Active = Str(Prop(a, "AreaActive")),
                                Suspended = Str(Prop(a, "AreaSuspended")),
                                Data = Str(Prop(a, "CurrentPnrHaveData")),
                                Agent = Str(Prop(a, "SignOnIdentifier"))
                            });
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warn("QProbe.SESS", "GetSessionInformation failed", ex.Message);
            }

            string beginResult = "skipped (pass BEGIN to attempt)";
            // BeginSession is invoked only on an exact, case-insensitive 'BEGIN'. 'BEGIN X', or
            // anything else, skips it.
            if (string.Equals(rest, "BEGIN", StringComparison.OrdinalIgnoreCase))
            {
                string err;
                object token = Call(factory, "BeginSession", Type.EmptyTypes, new object[] { }, out err);
                // Shows either the Call error text or the returned token rendered with ToString,
                // which is empty when the token is null.
                beginResult = err != null ? err : "token='" + Str(token) + "'";
            }

            DiagnosticLog.Info("QProbe.SESS", new { Surface = surface, ActiveArea = activeName,
                                                   AreaCount = areas.Count, Areas = areas,
                                                   BeginSession = beginResult });
            return areas.Count + " work areas (active " + activeName + "), members + BeginSession → log";
        }

        /// <summary>
        /// Booking-level agent attribution.
        ///
        ///   R1  the open BookingFile — every attribution-shaped member it exposes
        ///   R2  the *HTE history display, logged whole
        ///
        /// Open the PNR first, then run this.
        /// </summary>
        private string ProbeAttribution(GalileoDesktopFactory factory, string rest)
        {
            // Needs a non-empty booking file from Helper.GetBookingFile. Otherwise the probe
            // returns without sending anything.
            BookingFile bf = Helper.GetBookingFile();
            if (bf == null || bf.IsEmpty)
                return "no booking file open — retrieve the PNR you want to attribute first";

            // R1 — every attribution-shaped member this BookingFile object may expose.
            string[] watch =
            {
                "RecordLocator", "CreatorSignOn", "CreatorDutyCode", "CreationDate",
                "CreatingAgencyIata",
                "OwningAgencyPcc", "OwningAgencyName", "OriginalBookingLocation",
                "CurrentAgencySignOnIdentifier", "CurrentAgencyPcc", "IataNumber",
                "HasBeenEndTransacted"
            };
            // Each watched name maps to its value as a string, or to '(null)', 'ABSENT@floor' when
            // this type has no such property, or 'THREW: …' when the getter fails. These markers
            // let the check below tell absence apart from a value.
            var floor = new Dictionary<string, object>();
            foreach (string name in watch)
            {
                PropertyInfo pi = null;
                try { pi = bf.GetType().GetProperty(name); }
                catch { }
                if (pi == null)
                {
                    floor[name] = "ABSENT@floor";
                    continue;
                }
                try
                {
                    object v = pi.GetValue(bf, null);
                    // A null value is stored as '(null)', not as an empty string, so the verdict
                    // below can still tell it apart.
                    floor[name] = v == null ? "(null)" : Str(v);
                }
                catch (Exception ex)
                {
                    floor[name] = "THREW: " + ex.Message;
                }
            }

            // Reads back the recorded string for CreatorSignOn, which is always present in the map
            // because every watched name gets an entry.
            string creatorSignOn = floor.ContainsKey("CreatorSignOn") ? Str(floor["CreatorSignOn"]) : string.Empty;
            // Populated means non-empty and not one of the three marker forms written above.
            bool signOnPopulated = creatorSignOn.Length > 0 && creatorSignOn != "(null)"
                && !creatorSignOn.StartsWith("ABSENT") && !creatorSignOn.StartsWith("THREW");

            // R2 — the history display.
            var hte = new List<string>();
            string hteStatus;
            try
            {
                // The history display is sent directly on the factory. A failure is recorded as
                // the status and does not stop the log write.
                ReadOnlyCollection<string> lines =
                    factory.SendTerminalCommand("*HTE");
                if (lines != null)
                    foreach (string l in lines)
                        hte.Add(l);
                hteStatus = hte.Count + " lines";
            }
            catch (Exception ex)
            {
                hteStatus = "THREW: " + ex.Message;
            }

            DiagnosticLog.Info("QProbe.ATTR", new
            {
                Floor = floor,
                Verdict = signOnPopulated
                    ? "CreatorSignOn POPULATED at floor — booking-level attribution needs no history scrape"
                    : "CreatorSignOn absent/empty — fall back to *H history scrape",
                Command = "*HTE",
                HteStatus = hteStatus,
                HteLines = hte,
                WhatWouldStillBeNeeded = "no SDK ticket type carries an issuing agent "
                    + "(TicketInformation/Ticket/TicketGenQuoteInfo/BookingFileTicketIssue all "
                    + "checked) — the per-ticket issuer must be parsed from this display or "
                    + "dropped to booking-level"
            });

            // The summary shows the sign-on in quotes only when it is populated, and '(empty)'
            // otherwise.
            return "R1 CreatorSignOn=" + (signOnPopulated
                    ? "'" + creatorSignOn + "'" : "(empty)")
                 + " · R2 *HTE " + hteStatus;
        }

        /// <summary>
        /// Thread affinity of the SDK, answered on the live wire.
        ///
        /// E1: can a worker thread acquire a desktop factory?
        /// E2: does ListQueues work off the calling thread?
        /// E3: optionally, does ListBookingFilesOnQueue for one queue work off-thread?
        /// </summary>
        private string ProbeThreadAffinity(GalileoDesktopFactory factory, string rest)
        {
            // The calling thread's managed id, logged as UiThreadId so the off-thread outcomes can
            // be read against it.
            int uiThread = Thread.CurrentThread.ManagedThreadId;

            // E1 — a factory from a thread that is not the calling one.
            GalileoDesktopFactory offThread = null;
            Exception e1Ex;
            long e1Ms;
            // The lambda assigns the captured offThread. After a TIMEOUT the worker may still
            // assign it later, so Acquired reflects only what had happened by the time the log
            // object is built.
            string e1 = RunOffThread(() => offThread = Helper.GetDesktopFactory(),
                                     15000, out e1Ex, out e1Ms);

            // E2 — ListQueues off the calling thread.
            int queueCount = -1;
            Exception e2Ex;
            long e2Ms;
            // Uses the calling thread's factory from a worker thread. A null response or null
            // Items is recorded as -1, which also drops the count from the summary.
            string e2 = RunOffThread(() =>
            {
                var r = factory.ListQueues();
                queueCount = r == null || r.Items == null ? -1 : r.Items.Count;
            }, 30000, out e2Ex, out e2Ms);

            // E3 — only when a queue number was supplied.
            string e3 = "skipped (pass a queue number to include it)";
            int e3Rows = -1;
            long e3Ms = 0;
            Exception e3Ex = null;
            int queue;
            // E3 runs only when the remainder parses as an integer. Otherwise TryParse leaves
            // queue at 0, and the log shows 0 next to the skipped outcome.
            if (int.TryParse((rest ?? string.Empty).Trim(), out queue))
            {
                e3 = RunOffThread(() =>
                {
                    bool more;
                    var q = factory
                        .ListBookingFilesOnQueue(queue, out more, false);
                    // -1 marks a null result. The more flag is not used, so only the first page's
                    // rows are counted.
                    e3Rows = q == null ? -1 : q.Count;
                }, 30000, out e3Ex, out e3Ms);
            }

            // The verdict rests on E2 alone. Any outcome other than OK, including TIMEOUT, reads
            // as UI-thread bound.
            DiagnosticLog.Info("QProbe.THREAD", new
            {
                UiThreadId               = uiThread,
                E1_FactoryOffThread      = new { Outcome = e1, Acquired = offThread != null,
                                                 Ms = e1Ms, Error = Describe(e1Ex) },
                E2_QueuesOffThread       = new { Outcome = e2, Queues = queueCount,
                                                 Ms = e2Ms, Error = Describe(e2Ex) },
                E3_QueueScopedOffThread  = new { Outcome = e3, Queue = queue,
                                                 Rows = e3Rows, Ms = e3Ms, Error = Describe(e3Ex) },
                Verdict                  = e2 == "OK"
                    ? "queue reads DO work off the UI thread"
                    : "queue reads appear UI-thread bound",
                Caveat                   = "callable off-thread != safe concurrently with a "
                                           + "consultant on the same session"
            });

            // Counts are appended only when non-negative, so a failed or skipped step shows just
            // its outcome word.
            return "E1 factory " + e1
                + " · E2 ListQueues " + e2 + (queueCount >= 0 ? " (" + queueCount + " queues)" : string.Empty)
                + " · E3 LBF " + e3 + (e3Rows >= 0 ? " (" + e3Rows + " rows)" : string.Empty);
        }

        /// <summary>
        /// Runs <paramref name="work"/> on a dedicated background thread and waits up to
        /// <paramref name="timeoutMs"/>.
        ///
        /// TIMEOUT means the thread is ABANDONED, not stopped — the SDK call is already on
        /// the wire and cannot be aborted.
        /// </summary>
        private static string RunOffThread(System.Action work, int timeoutMs,
                                           out Exception error, out long elapsedMs)
        {
            // Locals captured by the worker closure and read after Join. On a timeout they hold
            // whatever the worker had written by then, and ms stays 0 until its finally block
            // runs.
            Exception captured = null;
            long ms = 0;
            var t = new Thread(() =>
            {
                var sw = Stopwatch.StartNew();
                try { work(); }
                catch (Exception ex) { captured = ex; }
                finally { sw.Stop(); ms = sw.ElapsedMilliseconds; }
            });
            t.IsBackground = true;   // cannot keep a torn-down host process alive

            t.Start();
            // For example, with timeoutMs 15000 a call that takes 20 s returns TIMEOUT with error
            // null and elapsedMs 0, because the worker has not yet reached its finally block.
            bool exited = t.Join(timeoutMs);
            error = captured;
            elapsedMs = ms;

            if (!exited) return "TIMEOUT";   // abandoned — see the note above
            // A thread that finished but threw is reported as THREW, and its exception is handed
            // back through error.
            if (captured != null) return "THREW";
            return "OK";
        }

        /// <summary>
        /// Reduces an exception to its full type name and message for logging. Null stays null, so
        /// a successful step logs no error object.
        /// </summary>
        private static object Describe(Exception ex)
        {
            return ex == null ? null : new { Type = ex.GetType().FullName, Message = ex.Message };
        }

        /// <summary>
        /// Native XML probes. No sub-mode lists the installed DFL catalog; TID, TIDX and
        /// ETR send a ticket display request for the current PNR; SWA asks for the
        /// session work-area information.
        /// </summary>
        private string ProbeNativeXml(GalileoDesktopFactory factory, string rest)
        {
            // Splits '<sub> [pax]' on the first space. With no sub-mode at all, the DFL catalog
            // survey runs instead of any request.
            string sub = (rest ?? string.Empty).Trim();
            string paxArg = string.Empty;
            int space = sub.IndexOf(' ');
            if (space > 0)
            {
                paxArg = sub.Substring(space + 1).Trim();
                sub = sub.Substring(0, space);
            }
            sub = sub.ToUpperInvariant();
            if (sub.Length == 0)
                return ProbeDflCatalog();

            // The passenger defaults to 1. A non-numeric pax leaves TryParse's 0, and anything
            // below 1 is raised to 1.
            int pax = 1;
            if (paxArg.Length > 0)
                int.TryParse(paxArg, out pax);
            if (pax < 1) pax = 1;

            // SWA is handled before the switch because it builds and tries its own series of
            // request shapes.
            if (sub == "SWA")
                return ProbeSessionWorkArea(factory);

            string label, request;
            switch (sub)
            {
                case "TID":
                    // TicketInfoTxn is resolved once here for the label and again inside the
                    // builder for the root element.
                    label = TicketInfoTxn();
                    request = BuildTicketInfoRequest(pax, false);
                    break;
                case "TIDX":
                    label = TicketInfoTxn() + "+AgncyInfoMods";
                    request = BuildTicketInfoRequest(pax, true);
                    break;
                case "ETR":
                    label = "ETicketRetrieval_17";
                    request = BuildETicketRetrievalRequest();
                    break;
                default:
                    return "XML usage: #FDQPROBE XML [TID|TIDX|ETR|SWA] [pax]  (no sub = DFL catalog)";
            }

            // LoadXml is outside the try, so a malformed request would surface to Run's catch
            // rather than to the handler below.
            var rq = new XmlDocument();
            rq.LoadXml(request);
            string outerXml;
            try
            {
                IXPathNavigable response =
                    factory.SendNativeXmlRequest(rq);
                // A null response is treated as a reported outcome, not an exception, and is
                // logged together with the exact request.
                if (response == null)
                {
                    DiagnosticLog.Warn("QProbe.XML",
                        label + " returned NULL (DFL missing, or the host refused the transaction)",
                        new { Transaction = label, Passenger = pax, Request = request });
                    return label + " → NULL response (see log)";
                }
                outerXml = response.CreateNavigator().OuterXml;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("QProbe.XML", ex,
                    new { Transaction = label, Passenger = pax, Request = request });
                return label + " → threw: " + ex.Message;
            }

            // The response is reparsed into an XmlDocument so that ScanElements can walk XmlNode
            // children.
            var doc = new XmlDocument();
            doc.LoadXml(outerXml);
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var hits = new List<string>();
            ScanElements(doc.DocumentElement, counts, hits, string.Empty);

            var kinds = new List<string>();
            // For example, counts {Agent:1, Psgr:3} become 'Agent' and 'Psgr×3', which are then
            // sorted case-insensitively.
            foreach (KeyValuePair<string, int> kv in counts)
                kinds.Add(kv.Key + (kv.Value > 1 ? "×" + kv.Value : string.Empty));
            kinds.Sort(StringComparer.OrdinalIgnoreCase);

            // The raw response is logged up to 200000 characters plus an ellipsis, alongside the
            // request that produced it.
            DiagnosticLog.Info("QProbe.XML", new
            {
                Transaction = label,
                Passenger   = pax,
                Request     = request,
                KindsSeen   = counts.Count,
                Hits        = hits,
                Kinds       = kinds,
                Raw         = Trunc(outerXml, 200000)
            });

            // The hits are joined with ' · ' and then cut to 120 characters for the reply, while
            // the log keeps them all.
            return label + " → " + counts.Count + " element kinds, " + hits.Count
                + " agent/issuance value(s)"
                + (hits.Count > 0 ? ": " + Trunc(string.Join(" · ", hits.ToArray()), 120) : " (none populated)");
        }

        /// <summary>
        /// SessionWorkAreaInfo_1_0: agent id and office details per work area, read from
        /// the AAAAreaInfo records of the response. Several request shapes are tried in
        /// turn on the same session until one is accepted.
        /// </summary>
        private string ProbeSessionWorkArea(GalileoDesktopFactory factory)
        {
            // Three request shapes: AreaInfoReq under SessionMods, then nested under SessionInfo,
            // then directly under the root. The first shape that returns a non-null response ends
            // the search.
            string[] shapes =
            {
                "<SessionWorkAreaInfo_1_0><SessionMods><AreaInfoReq/></SessionMods>"
                  + "</SessionWorkAreaInfo_1_0>",
                "<SessionWorkAreaInfo_1_0><SessionMods><SessionInfo><AreaInfoReq/>"
                  + "</SessionInfo></SessionMods></SessionWorkAreaInfo_1_0>",
                "<SessionWorkAreaInfo_1_0><AreaInfoReq/></SessionWorkAreaInfo_1_0>"
            };

            // One guarded attempt per shape, strictly serial, and every outcome is
            // recorded before the next attempt.
            var attempts = new List<object>();

            for (int s = 0; s < shapes.Length; s++)
            {
                string request = shapes[s];
                string outerXml = null;
                string failure = null;
                try
                {
                    var rq = new XmlDocument();
                    rq.LoadXml(request);
                    IXPathNavigable response =
                        factory.SendNativeXmlRequest(rq);
                    // A null response counts as a rejection, and the next shape is tried.
                    if (response == null)
                        failure = "NULL response";
                    else
                        outerXml = response.CreateNavigator().OuterXml;
                }
                catch (Exception ex)
                {
                    failure = ex.GetType().Name + ": " + ex.Message;
                }

                // A failed attempt is recorded and the loop moves on. A shape that returns
                // anything ends the loop below, even if it holds no AAAAreaInfo records.
                if (outerXml == null)
                {
                    attempts.Add(new { Shape = s + 1, Request = request, Outcome = failure });
                    continue;
                }

                var doc = new XmlDocument();
                doc.LoadXml(outerXml);

                // AAAAreaInfo is the per-work-area record.
                var areas = new List<object>();
                // GetElementsByTagName matches at any depth, so area records are found wherever
                // the accepted shape nests them.
                foreach (XmlNode area in doc.GetElementsByTagName("AAAAreaInfo"))
                {
                    areas.Add(new
                    {
                        Area      = Leaf(area, "AAAArea"),
                        AgntID    = Leaf(area, "AgntID"),
                        ChkDigit  = Leaf(area, "ChkDigit"),
                        Initials  = Leaf(area, "AgntInitials"),
                        Pcc       = Leaf(area, "AgncyPCC"),
                        SonCity   = Leaf(area, "SONCity"),
                        SonDept   = Leaf(area, "SONDept"),
                        AaaCity   = Leaf(area, "AAACity"),
                        AaaDept   = Leaf(area, "AAADept"),
                        PnrName   = Leaf(area, "PNRName")
                    });
                }

                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var hits = new List<string>();
                ScanElements(doc.DocumentElement, counts, hits, string.Empty);

                // The successful attempt is appended last, so the logged Attempted list shows
                // every failed shape before it.
                attempts.Add(new { Shape = s + 1, Request = request, Outcome = "OK", Areas = areas.Count });
                DiagnosticLog.Info("QProbe.XML", new
                {
                    Request     = "SessionWorkAreaInfo_1_0",
                    ShapeTried  = s + 1,
                    Attempted   = attempts,
                    AreaRecords = areas.Count,
                    Areas       = areas,
                    KindsSeen   = counts.Count,
                    Hits        = hits,
                    Raw         = Trunc(outerXml, 60000)
                });

                // Lead with the first area that actually carries an agent id.
                foreach (XmlNode area in doc.GetElementsByTagName("AAAAreaInfo"))
                {
                    // Areas with an empty AgntID are skipped. If none carries one, the reply that
                    // follows still reports the shape and the area count.
                    string agnt = Leaf(area, "AgntID");
                    if (agnt.Length == 0) continue;
                    return "SessionWorkAreaInfo (shape " + (s + 1) + ") area "
                         + Leaf(area, "AAAArea") + " AgntID=" + agnt
                         + " chk=" + Leaf(area, "ChkDigit")
                         + " initials=" + Leaf(area, "AgntInitials")
                         + " pcc=" + Leaf(area, "AgncyPCC");
                }
                return "SessionWorkAreaInfo (shape " + (s + 1) + ") OK - " + areas.Count
                     + " area(s), no AgntID populated (see log)";
            }

            // Nothing accepted any shape. Say so, and keep the evidence.
            DiagnosticLog.Warn("QProbe.XML",
                "SessionWorkAreaInfo_1_0 - every candidate request shape was rejected",
                new { Attempted = attempts });
            // Reached only when all three shapes failed or returned null. The count comes from the
            // array length.
            return "SessionWorkAreaInfo: all " + shapes.Length + " request shapes rejected (see log)";
        }

        /// <summary>First child element with the given local name, trimmed.</summary>
        private static string Leaf(XmlNode parent, string name)
        {
            // Only direct children are searched, and the name match is case-insensitive. A missing
            // parent or child yields an empty string.
            if (parent == null) return string.Empty;
            foreach (XmlNode n in parent.ChildNodes)
                if (n.NodeType == XmlNodeType.Element
                    && string.Equals(n.LocalName, name, StringComparison.OrdinalIgnoreCase))
                    return (n.InnerText ?? string.Empty).Trim();
            return string.Empty;
        }

        /// <summary>
        /// Lists .dfl file stems from the shared DFL folder under both Program Files roots. It
        /// picks out the TicketInfoDisplay_ family and reports which transaction PnrExtractor
        /// resolves.
        /// </summary>
        private string ProbeDflCatalog()
        {
            // Files on disk — what the SDK installed.
            var names = new List<string>();
            var folders = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Environment.SpecialFolder sf in new[]
                     { Environment.SpecialFolder.ProgramFilesX86,
                       Environment.SpecialFolder.ProgramFiles })
            {
                string dfl = Environment.GetFolderPath(sf)
                    + @"\Common Files\Galileo International Shared\UtaDAA\DFL";
                // When both special folders resolve to the same path, the seen set makes sure it
                // is scanned and listed only once.
                if (!seen.Add(dfl)) continue;
                folders.Add(dfl);
                try
                {
                    // A missing folder is still listed in DflFolders but contributes no files. A
                    // scan error is logged for that folder and does not stop the other one.
                    if (!System.IO.Directory.Exists(dfl)) continue;
                    foreach (string f in System.IO.Directory.GetFiles(dfl, "*.dfl"))
                    {
                        string stem = System.IO.Path.GetFileNameWithoutExtension(f);
                        // The files set drops stems found under both roots, so each transaction
                        // name appears once in names.
                        if (files.Add(stem)) names.Add(stem);
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warn("QProbe.XML", "DFL scan failed for " + dfl + ": " + ex.Message);
                }
            }
            // Sorted so that the logged Definitions and the TicketInfoDisplay family come out in a
            // stable order.
            names.Sort(StringComparer.OrdinalIgnoreCase);

            var ticketInfo = new List<string>();
            foreach (string n in names)
                if (n.StartsWith("TicketInfoDisplay_", StringComparison.OrdinalIgnoreCase))
                    ticketInfo.Add(n);

            // NONE is shown when the resolver returns null.
            string resolved = PnrExtractor.ResolveTicketInfoTransaction() ?? "NONE";

            DiagnosticLog.Info("QProbe.XML", new
            {
                Source          = "dflCatalog",
                DflFolders      = folders,
                DiskFileCount   = names.Count,
                TicketInfoFamily = ticketInfo,
                ResolvedTxn     = resolved,
                Definitions     = names
            });

            return names.Count + " native-XML transactions installed (logged)"
                + " · TicketInfoDisplay: " + (ticketInfo.Count == 0
                    ? "NONE" : string.Join("/", ticketInfo.ToArray()))
                + " → using " + resolved;
        }

        /// <summary>
        /// The ticket display transaction this build resolves, or TicketInfoDisplay_11.
        /// </summary>
        private static string TicketInfoTxn()
        {
            string txn = PnrExtractor.ResolveTicketInfoTransaction();
            return txn != null ? txn : "TicketInfoDisplay_11";
        }

        /// <summary>
        /// Ticket display request for the current PNR: PNRBFRetrieveMods (RequiredData "I"),
        /// optional AgncyInfoMods, and ValidTicketInfoMods naming one passenger with
        /// TicketType "A". The data-set root is the transaction name; no wrapper.
        /// </summary>
        private static string BuildTicketInfoRequest(int passengerNumber, bool withAgencyInfo)
        {
            // The same resolved name opens and closes the root element, so the two tags always
            // match.
            string txn = TicketInfoTxn();
            var sb = new StringBuilder();
            sb.Append("<").Append(txn).Append(">");
            sb.Append("<PNRBFRetrieveMods><CurrentPNR/>")
              .Append("<RequiredData><PNRDataIDAry><PNRDataID>I</PNRDataID></PNRDataIDAry></RequiredData>")
              .Append("</PNRBFRetrieveMods>");
            if (withAgencyInfo) sb.Append("<AgncyInfoMods/>");
            // For example, passengerNumber 2 is written as <AbsNameNum>2</AbsNameNum>. The integer
            // text needs no escaping.
            sb.Append("<ValidTicketInfoMods>")
              .Append("<AssocPsgrs><PsgrAry><Psgr><AbsNameNum>").Append(passengerNumber)
              .Append("</AbsNameNum></Psgr></PsgrAry></AssocPsgrs>")
              .Append("<TicketTypeMod><TicketType>A</TicketType></TicketTypeMod>")
              .Append("<ETKTRetrieval><BaggDisclosureInd>Y</BaggDisclosureInd></ETKTRetrieval>")
              .Append("</ValidTicketInfoMods>");
            sb.Append("</").Append(txn).Append(">");
            return sb.ToString();
        }

        /// <summary>
        /// ETicketRetrieval_17 for the current PNR: PNRBFRetrieveMods first, then
        /// EticketRetrievalMods, with the data-set root and no wrapper.
        /// </summary>
        private static string BuildETicketRetrievalRequest()
        {
            return "<ETicketRetrieval_17>"
                 + "<PNRBFRetrieveMods><CurrentPNR/>"
                 + "<RequiredData><PNRDataIDAry><PNRDataID>I</PNRDataID></PNRDataIDAry></RequiredData>"
                 + "</PNRBFRetrieveMods>"
                 + "<EticketRetrievalMods/>"
                 + "</ETicketRetrieval_17>";
        }

        /// <summary>Walks element names, collecting counts and any attribution-flavoured leaves.</summary>
        private static void ScanElements(XmlNode node, Dictionary<string, int> counts,
                                         List<string> hits, string path)
        {
            // Non-element nodes such as text or comments end the recursion, so only element names
            // are counted.
            if (node == null || node.NodeType != XmlNodeType.Element) return;
            string here = node.LocalName;
            // The path is made of slash-joined local names, for example root/Tkt/AgntID, and is
            // used to label each hit.
            string full = path.Length == 0 ? here : path + "/" + here;
            int c;
            // Counts are keyed by local name alone. Elements with the same name under different
            // parents add to one count.
            counts[here] = counts.TryGetValue(here, out c) ? c + 1 : 1;

            // Leaf with text inside an attribution-shaped element.
            bool isLeaf = true;
            // An element is a leaf when it has no element children, so an element holding only
            // text still qualifies.
            foreach (XmlNode child in node.ChildNodes)
                if (child.NodeType == XmlNodeType.Element) { isLeaf = false; break; }
            if (isLeaf && IsAttributionName(here))
            {
                string text = (node.InnerText ?? string.Empty).Trim();
                // Empty values are skipped, and long ones are cut to 40 characters.
                if (text.Length > 0) hits.Add(full + "=" + Trunc(text, 40));
            }

            // Every child is visited. Non-elements return at the top of the next call.
            foreach (XmlNode child in node.ChildNodes)
                ScanElements(child, counts, hits, full);
        }

        /// <summary>
        /// Substrings matched case-insensitively anywhere in an element name. 'Agnt' matches
        /// AgntID, and AgncyPCC matches on 'Agncy' first. A leaf is reported once however many
        /// markers it contains.
        /// </summary>
        private static readonly string[] AttributionMarkers =
        {
            "Agent", "Agnt", "Agncy", "Agency", "Initial", "SignOn", "Sine",
            "Duty", "IATA", "PCC", "Issue", "Issuing", "Issuance"
        };

        private static bool IsAttributionName(string name)
        {
            foreach (string m in AttributionMarkers)
                if (name.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Lists the work areas the session already has and reports which ones are free
        /// to switch into. It surveys; it does NOT switch.
        /// </summary>
        private string ProbeAreas(GalileoDesktopFactory factory)
        {
            // Unlike SESS, a missing session object here ends the probe with a reply instead of
            // logging an empty list.
            var si = factory.GetSessionInformation();
            if (si == null) return "no session information";

            string active = Str(Prop(Prop(si, "ActiveArea"), "Name"));
            var list = Prop(si, "Areas") as IEnumerable;
            var areas = new List<object>();
            int spares = 0;
            int total = 0;

            if (list != null)
                foreach (object a in list)
                {
                    total++;
                    string name = Str(Prop(a, "Name"));
                    string data = Str(Prop(a, "CurrentPnrHaveData"));
                    // Areas are matched to the active one by name, case-insensitively.
                    bool isActive = string.Equals(name, active,
                                                  StringComparison.OrdinalIgnoreCase);
                    // A spare is not the active area and holds no PNR.
                    bool spare = !isActive
                        && !string.Equals(data, "True", StringComparison.OrdinalIgnoreCase);
                    // Spare here is looser than in PickSpareArea, which also skips suspended and
                    // unnamed areas. The two counts can therefore differ.
                    if (spare) spares++;
                    areas.Add(new
                    {
                        Name      = name,
                        Active    = isActive,
                        AgentPcc  = Str(Prop(a, "AgentPcc")),
                        Agent     = Str(Prop(a, "SignOnIdentifier")),
                        PnrData   = data,
                        FirstPax  = Str(Prop(a, "PnrFirstPassengerName")),
                        AreaActive = Str(Prop(a, "AreaActive")),
                        Suspended = Str(Prop(a, "AreaSuspended")),
                        Spare     = spare
                    });
                }

            // The sixth-area flag and the processor are logged only, and are never used in any
            // decision.
            DiagnosticLog.Info("QProbe.AREAS", new {
                ActiveArea = active,
                SixthVisible = Str(Prop(si, "IsSixthWorkAreaVisible")),
                Processor = Str(Prop(si, "Processor")),
                Total = total, Spare = spares, Areas = areas });

            return total + " areas, active=" + active + ", " + spares
                 + " free (candidates for the sweep)";
        }

        /// <summary>
        /// Switch to a spare work area, switch straight back, and compare the active area
        /// either side of the pair. "Back" restores whatever was active before the hop.
        /// </summary>
        private string ProbeHop(GalileoDesktopFactory factory, string rest)
        {
            // The starting area is the one HOP must return to. Without a name there would be no
            // target for the switch back.
            SessionInformation si = factory.GetSessionInformation();
            string here = Str(Prop(Prop(si, "ActiveArea"), "Name"));
            if (here.Length == 0)
                return "could not read the current work area — refusing to hop blind";

            // An explicit area is upper-cased. With none given, PickSpareArea chooses one.
            string target = (rest ?? string.Empty).Trim().ToUpperInvariant();
            if (target.Length == 0)
                target = PickSpareArea(si, here);
            if (target.Length == 0)
                return "no spare work area found — pass one explicitly (HOP <area>) if you disagree";
            // The comparison is case-insensitive, so 'hop a' when area A is active is refused.
            if (string.Equals(target, here, StringComparison.OrdinalIgnoreCase))
                return "target area == current area (" + here + ") — nothing to prove";

            string err;
            var sw = Stopwatch.StartNew();
            // ChangeWorkArea(string) is invoked through reflection, so a build without it reports
            // ABSENT and nothing is switched.
            object away = Call(factory, "ChangeWorkArea", new[] { typeof(string) },
                               new object[] { target }, out err);
            long awayMs = sw.ElapsedMilliseconds;
            // A failed or missing first switch returns before any attempt to switch back.
            if (err != null)
                return LogAbsent("HOP", err);

            // A fresh read after the hop, showing what the session itself now reports as active.
            string reported = Str(Prop(Prop(factory
                                .GetSessionInformation(), "ActiveArea"), "Name"));

            // Put it back, and prove it got there.
            string backErr;
            long backMs;
            // The switch back is always attempted once the first switch succeeded. If it throws,
            // the message is kept and backMs is set to -1.
            try
            {
                var sw2 = Stopwatch.StartNew();
                Call(factory, "ChangeWorkArea", new[] { typeof(string) },
                     new object[] { here }, out backErr);
                backMs = sw2.ElapsedMilliseconds;
            }
            catch (Exception ex) { backErr = ex.Message; backMs = -1; }

            // Restoration is judged from another fresh session read, not from the return value of
            // the second call.
            string confirmed = Str(Prop(Prop(factory
                                     .GetSessionInformation(), "ActiveArea"), "Name"));
            DiagnosticLog.Info("QProbe.HOP", new
            {
                Started = here, Hopped = target, ReportedNow = reported,
                Restored = confirmed,
                HopMs = awayMs, BackMs = backMs, BackError = backErr,
                SdkHopReturned = away == null ? null : away.ToString(),
                Clean = string.Equals(confirmed, here, StringComparison.OrdinalIgnoreCase)
            });

            // For example, 'A → B → A (restored) [120ms out, 95ms back]'. A mismatch is flagged
            // with NOT RESTORED instead.
            return here + " → " + reported + " → " + confirmed
                 + (string.Equals(confirmed, here, StringComparison.OrdinalIgnoreCase)
                        ? " (restored)" : " ★ NOT RESTORED")
                 + " [" + awayMs + "ms out, " + backMs + "ms back] — did the terminal visibly change?";
        }

        /// <summary>
        /// Returns the first area in session order that has a name, is not the active one, holds no
        /// PNR data and is not suspended, upper-cased. Returns empty when none qualifies or Areas
        /// is missing.
        /// </summary>
        private static string PickSpareArea(SessionInformation si, string activeName)
        {
            var list = Prop(si, "Areas") as IEnumerable;
            if (list == null) return string.Empty;
            foreach (object a in list)
            {
                string name = Str(Prop(a, "Name"));
                if (name.Length == 0) continue;
                if (string.Equals(name, activeName, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(Str(Prop(a, "CurrentPnrHaveData")), "True",
                                  StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(Str(Prop(a, "AreaSuspended")), "True",
                                  StringComparison.OrdinalIgnoreCase)) continue;
                return name.ToUpperInvariant();
            }
            return string.Empty;
        }

        /// <summary>
        /// LD list display queued to the scratch queue. The destination is appended here
        /// and never typed by the operator; any criteria naming a queue are rejected.
        /// </summary>
        private string ProbeLdToQueue(GalileoDesktopFactory factory, string rest)
        {
            string criteria = (rest ?? string.Empty).Trim();
            if (criteria.Length == 0)
                return "usage: LDQ <criteria>  e.g. LDQ ALL/01AUG   (this probe appends -Q/"
                    + ScratchQueue + " itself)";
            // Rejected before anything is sent. The check is on the raw criteria, so '>' anywhere
            // in them is refused.
            if (criteria.IndexOf(">", StringComparison.Ordinal) >= 0)
                return "rejected — '>' is the start-of-message character (see class doc)";
            // Any -Q, in any case, is refused, so the only destination that can reach the wire is
            // the one appended below.
            if (criteria.ToUpperInvariant().Contains("-Q"))
                return "rejected — the destination queue is not yours to type; this probe only ever writes to "
                    + ScratchQueue;
            // One leading slash is dropped, so 'LDQ /ALL/01AUG' does not become 'LD//'.
            if (criteria.StartsWith("/", StringComparison.Ordinal))
                criteria = criteria.Substring(1);

            // For example, the criteria ALL/01AUG produce 'LD/ALL/01AUG-Q/90'.
            string cmd = "LD/" + criteria + "-Q/" + ScratchQueue;
            var sw = Stopwatch.StartNew();
            // Sent directly rather than through ProbeTerminal, because the appended -Q would fail
            // the display-only check.
            ReadOnlyCollection<string> lines =
                factory.SendTerminalCommand(cmd);
            sw.Stop();

            int n = lines == null ? 0 : lines.Count;
            DiagnosticLog.Info("QProbe.LDQ", new { Cmd = cmd, Queue = ScratchQueue,
                                                 Ms = sw.ElapsedMilliseconds, Lines = n, Output = lines });
            // The last response line is shown, cut to 60 characters, so the operator can check
            // whether the host confirmed a count.
            string last = n > 0 ? lines[n - 1] : string.Empty;
            return n + " response lines for '" + cmd + "' (last: '" + Trunc(last, 60)
                + "') — does it confirm a QUEUED COUNT?";
        }

        /// <summary>
        /// Sign into the scratch queue, walk (or, with REMOVE, delete) up to n entries,
        /// and sign out again:
        ///
        ///   QueueSignIn(queue)            sign into the scratch queue
        ///   releaseMember()               QueueIgnoreAndNextBookingFile (default, walks)
        ///                                 or QueueRemoveCurrentBookingFile (deletes)
        ///   QueueSignOut()                give the queue back
        ///
        /// Members absent on the loaded build are reported ("ABSENT"), never invented.
        /// </summary>
        private string ProbeQueueClear(GalileoDesktopFactory factory, string rest)
        {
            // Default cap is 5. The word REMOVE switches the release member to
            // QueueRemoveCurrentBookingFile; without it nothing is deleted.
            int cap = 5;
            bool doRemove = false;
            foreach (string tok in (rest ?? string.Empty).Split(new[] { ' ' },
                                                  StringSplitOptions.RemoveEmptyEntries))
            {
                int n;
                // Each numeric token overwrites the cap, clamped to 1..MdPageCapMax, so 'QCLEAR 3
                // 40' ends with 25. Tokens other than numbers and REMOVE are ignored.
                if (int.TryParse(tok, out n))
                    cap = Math.Min(Math.Max(n, 1), MdPageCapMax);
                else if (string.Equals(tok, "REMOVE", StringComparison.OrdinalIgnoreCase))
                    doRemove = true;
            }

            var sw = Stopwatch.StartNew();
            // Sign-in goes through the guard like every other queue call. The guard lets
            // QueueSignIn through before signedInScratchQueue is set.
            var signedIn = ScratchQueueCall(factory, "QueueSignIn", new[] { typeof(int) },
                new object[] { ScratchQueue }, ScratchQueue, out string err);
            sw.Stop();
            // A failed or absent sign-in returns here, before the field is set and before the try,
            // so no sign-out is attempted.
            if (err != null) return LogAbsent("QCLEAR", err);
            // Set only after a successful sign-in. From here on the guard allows the release and
            // sign-out members.
            signedInScratchQueue = ScratchQueue;

            // Every step is logged with its record locator before and after,
            // never a count alone.
            var receipts = new List<object>();
            int records = 0;
            string stopped = "cap reached";
            try
            {
                // The sign-in result's RecordLocator is taken as the first entry. Empty means the
                // queue had nothing.
                string raw = Str(Prop(signedIn, "RecordLocator")).Trim();
                DiagnosticLog.Info("QProbe.QCLEAR.signin",
                    new { Queue = ScratchQueue, Ms = sw.ElapsedMilliseconds,
                          FirstLocator = raw, HasRecords = raw.Length > 0 });

                string releaseMember = doRemove ? "QueueRemoveCurrentBookingFile"
                                                : "QueueIgnoreAndNextBookingFile";
                if (raw.Length == 0) stopped = "queue empty at sign-in";
                // Each step releases the current entry and reads the next locator from the
                // returned object. It stops at the cap, on an empty next locator, or on a release
                // error, whose text becomes the stop reason.
                while (raw.Length > 0 && records < cap)
                {
                    string releaseErr;
                    var sw2 = Stopwatch.StartNew();
                    var released = ScratchQueueCall(factory, releaseMember, Type.EmptyTypes,
                        new object[] { }, ScratchQueue, out releaseErr);
                    sw2.Stop();
                    if (releaseErr != null)
                    {
                        stopped = releaseErr;
                        break;
                    }
                    string next = Str(Prop(released, "RecordLocator")).Trim();
                    // Counted only after a release succeeds, so a failed call is never recorded as
                    // a step.
                    records++;
                    receipts.Add(new { Step = records, Member = releaseMember, Before = raw,
                                       After = next, Ms = sw2.ElapsedMilliseconds });
                    raw = next;
                    if (next.Length == 0)
                    {
                        stopped = "queue drained after " + records;
                        break;
                    }
                }
                // Sets the cap reason only when entries remain. A drained queue or a release error
                // keeps its own text.
                if (raw.Length > 0 && records >= cap) stopped = "cap reached";
            }
            finally
            {
                // Sign-out runs whenever the try was entered, even after an exception. The field
                // is then reset to -1, so later guarded calls are refused until the next sign-in.
                string signoutErr;
                var sw3 = Stopwatch.StartNew();
                ScratchQueueCall(factory, "QueueSignOut", Type.EmptyTypes, new object[] { },
                    ScratchQueue, out signoutErr);
                sw3.Stop();
                signedInScratchQueue = -1;
                DiagnosticLog.Info("QProbe.QCLEAR.signout", new
                {
                    Ms = sw3.ElapsedMilliseconds, Error = signoutErr
                });
            }

            DiagnosticLog.Info("QProbe.QCLEAR", new {
                Queue = ScratchQueue, Release = doRemove ? "REMOVE" : "WALK",
                CapRequested = cap,
                RecordsWalked = records, Stopped = stopped, Receipts = receipts });

            // For example, REMOVE with cap 5 on a queue of 2 gives 'removed 2 entries on queue 90
            // (queue drained after 2), signed out'.
            return records == 0
                ? "queue " + ScratchQueue + " was EMPTY — nothing " + (doRemove ? "removed" : "walked")
                  + " (" + stopped + "), signed out"
                : (doRemove ? "removed " : "walked ") + records
                  + (records == 1 ? " entry" : " entries") + " on queue " + ScratchQueue
                  + " (" + stopped + "), signed out";
        }

        /// <summary>
        /// The guard every queue primitive passes through: only the scratch queue is ever
        /// permitted, and every member other than the sign-in requires this probe to
        /// hold the scratch-queue sign-in.
        /// </summary>
        private object ScratchQueueCall(GalileoDesktopFactory factory, string member,
                                        Type[] sig, object[] args, int queue, out string error)
        {
            // Every caller here passes ScratchQueue, so any other number is refused and logged
            // before reflection is touched.
            if (queue != ScratchQueue)
            {
                error = "REFUSED: " + member + " is only ever permitted on the nominated scratch "
                      + "queue " + ScratchQueue + " (asked for " + queue + ")";
                DiagnosticLog.Warn("QProbe.scratchGuard", error);
                return null;
            }
            // Sign-in is the only member exempt from the held-sign-in check. Release and sign-out
            // need signedInScratchQueue to equal the constant.
            if (!string.Equals(member, "QueueSignIn", StringComparison.Ordinal)
                && signedInScratchQueue != ScratchQueue)
            {
                error = "REFUSED: " + member + " without this probe holding the scratch-queue "
                      + "sign-in — the session may be on a consultant's queue";
                DiagnosticLog.Warn("QProbe.scratchGuard", error);
                return null;
            }
            // A refusal returns null with the error set, the same shape as an ABSENT from Call, so
            // callers handle both the same way.
            return Call(factory, member, sig, args, out error);
        }

        /// <summary>
        /// The scratch queue this probe currently holds the sign-in for, or -1.
        /// </summary>
        private int signedInScratchQueue = -1;

        private static bool IsDisplayOnly(string cmd)
        {
            // Null or empty is never display-only.
            if (string.IsNullOrEmpty(cmd)) return false;
            string upper = cmd.Trim().ToUpperInvariant();
            if (upper.Contains("-Q")) return false;     // queue diversion writes state
            // Prefix match on the upper-cased text. '*' admits any star display, and 'LD/' needs
            // the slash, so a bare 'LD' is rejected.
            foreach (string p in DisplayOnlyPrefixes)
                if (upper.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        private static object Call(object target, string member, Type[] sig,
                                   object[] args, out string error)
        {
            error = null;
            try
            {
                // GetMethod with an exact parameter-type array picks a single overload. For out or
                // ref parameters the caller must pass the ByRef type, as LBF does.
                MethodInfo mi = target.GetType().GetMethod(member, sig);
                if (mi == null)
                {
                    // For example, a missing ChangeWorkArea(string) gives 'ABSENT:
                    // ChangeWorkArea(1 args)'.
                    error = "ABSENT: " + member + "(" + sig.Length + " args)";
                    return null;
                }
                // Invoke writes out-parameter values back into args, which is how LBF reads its
                // more flag.
                return mi.Invoke(target, args);
            }
            catch (TargetInvocationException tie)
            {
                // Unwraps TargetInvocationException so the error shows the SDK's own message
                // rather than the reflection wrapper's.
                error = member + " threw: "
                    + (tie.InnerException != null ? tie.InnerException.Message : tie.Message);
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a null target or an argument type mismatch in Invoke,
                // is folded into the error string.
                error = member + " reflect-error: " + ex.Message;
                return null;
            }
        }

        private string LogAbsent(string tag, string err)
        {
            // Logs the error as a warning under the probe's tag and returns the same text to serve
            // as the reply.
            DiagnosticLog.Warn("QProbe." + tag, err);
            return err;
        }

        private static object Prop(object o, string name)
        {
            // Null objects, missing properties and throwing getters all yield null, so chains like
            // Prop(Prop(si, "ActiveArea"), "Name") never throw.
            if (o == null) return null;
            try
            {
                PropertyInfo p = o.GetType().GetProperty(name);
                return p == null ? null : p.GetValue(o, null);
            }
            catch { return null; }
        }

        private static string Str(object o)
        {
            // Null becomes empty, so callers can test Length or compare strings without a null
            // check.
            return o == null ? string.Empty : o.ToString();
        }

        private static string Trunc(string s, int n)
        {
            // For example, Trunc("ABCDEFG", 4) gives "ABCD…". The ellipsis comes after n
            // characters, so a cut result is n+1 characters long.
            return s == null ? string.Empty : (s.Length <= n ? s : s.Substring(0, n) + "…");
        }
    }
}
