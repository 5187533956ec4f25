using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Lorrefen.TravMis.Common;
using Lorrefen.TravMis.DataLayer;
using Lorrefen.TravMis.Mis;
using Lorrefen.TravMis.Seed;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Lorrefen.TravMis.Bridge
{
    /// <summary>
    /// Entry point that <see cref="MisWebView"/> drives.
    /// </summary>
    [ComVisible(true)]
    public class MisBridge
    {
        /// <summary>
        /// Set by <see cref="MisWebView"/> to close the window. Kept as an
        /// event so this class does not reference WPF.
        /// </summary>
        public static Action CloseRequested;

        public string GetAuthInfo()
        {
            try
            {
                PluginAuth auth = PluginAuth.Instance;
                if (!auth.IsAuthenticated) return Error("Not signed in");

                return new JObject
                {
                    ["token"] = auth.Token ?? "",
                    ["api_url"] = BridgeText.Origin(auth.ApiUrl),
                    ["pcc"] = auth.ActivePcc ?? "",
                    ["entity_id"] = auth.EntityId,
                    ["org_name"] = auth.OrgName ?? ""
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("MisBridge.GetAuthInfo", ex);
                return Error(ex.Message);
            }
        }

        /// <summary>
        /// Extracts the open booking and reads its filed fares and DI lines.
        /// A bad step surfaces here rather than as a silently empty form.
        /// </summary>
        public string GetMisSeed(string requestJson)
        {
            try
            {
                var bf = Helper.GetBookingFile();
                if (bf == null || bf.IsEmpty)
                    return Error("No booking is open in Smartpoint");

                string baseCurrency = ReadBaseCurrency(requestJson);
                var util = new Utils();
                util.GetAgencyInformation();

                var extractor = new PnrExtractor(bf, util);
                JObject pnr = (extractor.Extract()["pnr"] as JObject) ?? new JObject();

                var di = ReadDi(Helper.GetDesktopFactory());
                JArray filed = FiledFareReader.Read(bf);
                DiagnosticLog.Info("MisBridge.GetMisSeed", bf.RecordLocator + ": " + filed.Count +
                                   " filed fares, " + di.Count + " DI lines");

                JObject seed = SeedMapper.Build(pnr, filed, ReadDestination(bf), util.AgentId, baseCurrency, di);
                return seed.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("MisBridge.GetMisSeed", ex);
                return Error(ex.Message);
            }
        }

        /// <summary>
        /// Replaces the clerk's DI lines: removes the earlier lines, then adds
        /// the new ones a chunk at a time. Every step is verified against the
        /// booking rather than trusted from the host's reply text.
        /// </summary>
        public string WriteDiLines(string requestJson)
        {
            string locator;
            List<int> remove;
            List<string> chunks;
            try
            {
                ParseWriteRequest(requestJson, out locator, out remove, out chunks);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("MisBridge.WriteDiLines.parse", ex);
                return Error(ex.Message);
            }

            var progress = new Progress();
            try
            {
                return Write(locator, remove, chunks, progress);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("MisBridge.WriteDiLines", ex);
                if (!progress.Sent)
                    return BridgeText.RefuseAll(chunks.Count, "Not written: " + ex.Message);
                return Error(ex.Message + ". The booking may have changed.");
            }
        }

        public void CloseWindow()
        {
            try { CloseRequested?.Invoke(); }
            catch (Exception ex) { DiagnosticLog.Error("MisBridge.CloseWindow", ex); }
        }

        private string Write(string locator, List<int> remove, List<string> chunks, Progress progress)
        {
            // The operator may have switched bookings while the page was
            // open: writing lines the page was drawn from onto a different
            // booking would be quietly wrong, so nothing is sent at all.
            var open = Helper.GetBookingFile();
            string current = open == null || open.IsEmpty ? null : open.RecordLocator;
            if (!BridgeText.SameLocator(current ?? "", locator))
                return BridgeText.RefuseAll(chunks.Count, "Not written: the booking open in Smartpoint is " +
                                            (string.IsNullOrEmpty(current) ? "none" : current) + ".");

            if (!DiLines.AllSafe(chunks))
                return BridgeText.RefuseAll(chunks.Count, "Not written: the request contained an entry that is not a DI line.");

            var factory = Helper.GetDesktopFactory();
            var before = ReadDi(factory);

            if (remove.Count > 0)
            {
                // Indices are positions in the list the page was drawn from.
                // If the booking's DI set no longer contains those lines, the
                // indices mean something else: refuse before touching anything.
                if (!WriteVerifier.AllPresent(before, remove))
                    return BridgeText.RefuseAll(chunks.Count, "Not written: the booking's DI lines changed since the form was opened. Close and reopen TravMIS.");

                string removeResponse = RemoveEarlier(factory, remove, progress);
                var afterRemove = ReadDi(factory);
                if (!WriteVerifier.RemovedCleanly(before, remove, afterRemove))
                {
                    DiagnosticLog.Info("MisBridge.WriteDiLines", locator + ": " + remove.Count + " removals, clean=False");
                    return Error("Earlier lines could not be removed. The booking may have changed. Host said: " + removeResponse);
                }
                before = afterRemove;
            }

            return WriteChunks(factory, locator, chunks, before, progress);
        }

        private string RemoveEarlier(GalileoDesktopFactory factory, List<int> remove, Progress progress)
        {
            string last = "";
            foreach (string command in DiLines.RemoveEntries(remove))
            {
                progress.Sent = true;
                last = Send(factory, command);
            }
            return last;
        }

        /// <summary>
        /// Sends the chunks one at a time, stopping at the first one that
        /// does not land: a later chunk must never be sent once an earlier
        /// one has failed, or the booking would end up half one way.
        /// </summary>
        private string WriteChunks(GalileoDesktopFactory factory, string locator, List<string> chunks,
                                   List<DiLine> before, Progress progress)
        {
            var results = new JArray();
            bool stopped = false;

            for (int i = 0; i < chunks.Count; i++)
            {
                if (stopped)
                {
                    results.Add(Result(i, false, "Not sent: an earlier part failed."));
                    continue;
                }

                progress.Sent = true;
                string response = Send(factory, chunks[i]);
                var after = ReadDi(factory);
                bool ok = WriteVerifier.ChunkWritten(before, after, chunks[i]);
                DiagnosticLog.Info("MisBridge.WriteDiLines", locator + " chunk " + i + ": " +
                                   (ok ? "written" : "NOT written") + " (" + response.Length + " chars)");
                results.Add(Result(i, ok, response));
                before = after;
                stopped = !ok;
            }

            var diLines = new JArray();
            foreach (var line in before)
                diLines.Add(new JObject { { "line", line.Line }, { "text", line.Text } });

            return new JObject
            {
                { "results", results },
                { "di_lines", diLines }
            }.ToString(Formatting.None);
        }

        private static JObject Result(int index, bool ok, string response)
        {
            return new JObject { { "index", index }, { "ok", ok }, { "response", response ?? "" } };
        }

        private static string Error(string message)
        {
            return new JObject { ["error"] = message }.ToString(Formatting.None);
        }

        private const string DisplayEntry = "*DI";

        private static List<DiLine> ReadDi(GalileoDesktopFactory factory)
        {
            var response = factory.SendTerminalCommand(DisplayEntry);
            return DiLines.Parse(response == null ? new List<string>() : new List<string>(response));
        }

        /// <summary>
        /// Sends one entry and returns the host's reply as one block.
        /// </summary>
        private static string Send(GalileoDesktopFactory factory, string entry)
        {
            var response = factory.SendTerminalCommand(entry);
            return response == null ? "" : string.Join("\n", response);
        }

        /// <summary>
        /// Guarded: the airport reader throws on an itinerary with nothing
        /// sold, and the form should still open until a destination is typed.
        /// </summary>
        private static string ReadDestination(BookingFile bf)
        {
            try
            {
                return bf.AirSegments != null ? bf.GetIataDestination()?.Code : null;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warn("MisBridge.GetMisSeed",
                    "GetIataDestination threw (degenerate/cancelled itinerary?) — destination left unset: " + ex.Message);
                return null;
            }
        }

        private static string ReadBaseCurrency(string requestJson)
        {
            if (string.IsNullOrEmpty(requestJson)) return "";
            var parsed = JToken.Parse(requestJson) as JObject;
            return parsed?["base_currency"] == null ? "" : parsed["base_currency"].ToString();
        }

        private static void ParseWriteRequest(string requestJson, out string locator,
                                              out List<int> remove, out List<string> chunks)
        {
            JObject body = JObject.Parse(requestJson);
            locator = body["record_locator"] == null ? "" : body["record_locator"].ToString();

            remove = new List<int>();
            chunks = new List<string>();

            if (body["remove"] is JArray rm)
                foreach (var token in rm)
                    remove.Add(token.Value<int>());
            if (body["chunks"] is JArray cs)
                foreach (var token in cs)
                    chunks.Add(token.ToString());
        }

        private sealed class Progress
        {
            public bool Sent;
        }
    }
}
