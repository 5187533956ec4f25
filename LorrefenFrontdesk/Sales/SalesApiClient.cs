/*
 * Wraps the plugin's HTTP endpoints. Each public method builds a JObject body or a query string
 * and sends it through one ApiHttpClient, built in the constructor from PluginAuth's URL and key.
 * It then turns the response's data object into a small result type. Every parser treats a missing
 * response, or data that is missing or not an object, as failure, and gets a code and message from
 * ApplyError instead. The BookOption overloads chain down to the ten-argument one, and RepriceOnly
 * posts to the same endpoint with reprice_only set. Only GetQueueConfig writes LastErrorMessage
 * and LastErrorCode.
 */
using System;
using System.Collections.Generic;
using Lorrefen.Frontdesk.Common;
using Lorrefen.TravMis.Common;
using Newtonsoft.Json.Linq;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// Thin client for the Lorrefen PLUGIN sales endpoints (fare-shop-options, book-option, pnr-sync,
    /// queue, sales-report and LD-QUEUE reconcile). Calls go through the shared ApiHttpClient and
    /// fail soft: a failed call returns a result that is not successful (or null) carrying the
    /// server's error instead of throwing.
    /// </summary>
    internal class SalesApiClient
    {
        /// <summary>
        /// Paths are relative to the auth.ApiUrl given to ApiHttpClient. BookOptionPath serves both
        /// BookOption and RepriceOnly, and only the reprice_only flag and the presence of
        /// booking_data tell those requests apart.
        /// </summary>
        private const string FareShopPath = "/api/v1/plugin/fare-shop-options";
        private const string BookOptionPath = "/api/v1/plugin/book-option";
        // The plugin-managed-PNR sync endpoint. POST /api/v1/plugin/pnr-sync.
        private const string PnrSyncPath = "/api/v1/plugin/pnr-sync";
        // The option-context lookup prefix. GET /api/v1/plugin/quote-option/{id}.
        private const string QuoteOptionPath = "/api/v1/plugin/quote-option/";

        // The queue-awareness sweep endpoints.
        private const string QueueConfigPath = "/api/v1/plugin/queue-config";
        /// <summary>
        /// QueueConfigPath gets a query string appended in GetQueueConfig, while QueueEventsPath
        /// takes a caller-built body in PostQueueEvents.
        /// </summary>
        private const string QueueEventsPath = "/api/v1/plugin/queue-events";
        // The Sales Report endpoint. POST /api/v1/plugin/sales-report.
        private const string SalesReportPath = "/api/v1/plugin/sales-report";
        // The LD-QUEUE reconcile endpoints.
        private const string LdSnapshotPath = "/api/v1/plugin/ld-snapshot";
        private const string LdAttributionPath = "/api/v1/plugin/ld-attribution";
        /// <summary>
        /// Written only when GetQueueConfig fails and never cleared on success, so they describe
        /// the latest failed config call. Read them right after a null return.
        /// </summary>
        public String LastErrorMessage = String.Empty;
        public String LastErrorCode = String.Empty;

        /// <summary>
        /// Shared by every call. The API key is set on it once, in the constructor.
        /// </summary>
        private readonly ApiHttpClient http;

        public SalesApiClient()
        {
            // The URL and key are read from PluginAuth once, here, so this instance keeps the
            // values it had at construction.
            PluginAuth auth = PluginAuth.Instance;
            http = new ApiHttpClient(auth.ApiUrl);
            http.SetApiKey(auth.ApiKey);
        }

        /// <summary>
        /// POST the repriced options of fare-shop quote `quoteId`. On failure the result has
        /// Success=false and ErrorCode/ErrorMessage carry the server's error.
        /// </summary>
        public FareShopResult PushOptions(Int32 quoteId, IList<JObject> options)
        {
            // Body shape is {quote_id, options:[...]}, with the caller's option objects placed in
            // order in the options array.
            JObject body = new JObject();
            body["quote_id"] = quoteId;
            JArray arr = new JArray();
            foreach (JObject option in options)
            {
                arr.Add(option);
            }
            body["options"] = arr;

            // Post may return null; ParseFareShop turns that into a failed result whose message is
            // "No response from server.".
            JObject resp = http.Post(FareShopPath, body);
            return ParseFareShop(resp, quoteId);
        }

        /// <summary>
        /// POST book-option for option `optionId` with the repriced total. On failure the result
        /// has Success=false and ErrorMessage carries the server's error; a reprice block is
        /// flagged with RepriceBlocked so the caller applies nothing.
        /// </summary>
        public BookResult BookOption(Int32 optionId, Double? repricedTotal, String recordLocator,
            IList<PassengerRef> passengers)
        {
            // Passes a null entityId, so entity_id is left out, and the call continues down the
            // overload chain to the full BookOption.
            return BookOption(optionId, repricedTotal, recordLocator, passengers, null);
        }

        /// <summary>
        /// Post an LD-QUEUE snapshot batch and get the reconcile counts back. Ok=false on failure.
        /// </summary>
        public LdSnapshotResult PostLdSnapshot(String pcc, String windowStart, String windowEnd,
            String segmentStart, String segmentEnd, Boolean complete, List<JObject> rows)
        {
            JObject body = new JObject();
            // Null pcc and window bounds are sent as empty strings, so those keys are always
            // present. The segment bounds are omitted entirely when empty.
            body["pcc"] = pcc ?? String.Empty;
            body["window_start"] = windowStart ?? String.Empty;
            body["window_end"] = windowEnd ?? String.Empty;
            if (!String.IsNullOrEmpty(segmentStart)) body["segment_start"] = segmentStart;
            if (!String.IsNullOrEmpty(segmentEnd)) body["segment_end"] = segmentEnd;
            body["complete"] = complete;
            JArray locators = new JArray();
            // A null rows list still posts, with an empty locators array.
            if (rows != null)
            {
                foreach (JObject row in rows)
                {
                    locators.Add(row);
                }
            }
            body["locators"] = locators;

            LdSnapshotResult result = new LdSnapshotResult();
            JObject resp = http.Post(LdSnapshotPath, body);
            // Success needs data to be a JSON object. A null response, a missing data key, or data
            // of any other type all take the failure path.
            JToken data = resp != null ? resp["data"] : null;
            if (data == null || data.Type != JTokenType.Object)
            {
                String code, error;
                ApplyError(resp, out code, out error);
                result.Ok = false;
                result.ErrorMessage = error;
                // The warning records pcc, the error code (possibly null) and how many rows were
                // sent, then an Ok=false result is returned.
                DiagnosticLog.Warn("LdReconcile.post", error,
                    new { pcc, code, rows = locators.Count });
                return result;
            }
            result.Ok = true;
            // Each count falls back to 0 when the key is absent, null or not parsable as an
            // integer.
            result.GdsOnly = IntOr(data["gds_only"], 0);
            result.DeadInLorrefen = IntOr(data["dead_in_lorrefen"], 0);
            result.MissingFromGds = IntOr(data["missing_from_gds"], 0);
            result.Resolved = IntOr(data["resolved"], 0);
            // Entries are trimmed and blanks dropped. For example [" ABC123 ", "", null] adds only
            // "ABC123". Duplicates are kept.
            JToken attrTokens = data["attribute_locators"];
            if (attrTokens != null && attrTokens.Type == JTokenType.Array)
            {
                foreach (JToken token in (JArray)attrTokens)
                {
                    String locator = StringOrEmpty(token);
                    if (locator.Length > 0) result.AttributeLocators.Add(locator);
                }
            }
            return result;
        }

        /// <summary>
        /// Post creator identity for a deferred old-format locator.
        /// </summary>
        public LdAttributionResult PostLdAttribution(String pcc, List<JObject> rows)
        {
            // Same request pattern as PostLdSnapshot: a null pcc becomes an empty string, and null
            // rows become an empty creators array.
            JObject body = new JObject();
            body["pcc"] = pcc ?? String.Empty;
            JArray creators = new JArray();
            if (rows != null)
            {
                foreach (JObject row in rows)
                {
                    creators.Add(row);
                }
            }
            body["creators"] = creators;

            LdAttributionResult result = new LdAttributionResult();
            JObject resp = http.Post(LdAttributionPath, body);
            JToken data = resp != null ? resp["data"] : null;
            // Unlike PostLdSnapshot, this failure path writes no diagnostic log; only ErrorMessage
            // carries the reason.
            if (data == null || data.Type != JTokenType.Object)
            {
                String code, error;
                ApplyError(resp, out code, out error);
                result.Ok = false;
                result.ErrorMessage = error;
                return result;
            }
            result.Ok = true;
            result.Attributed = IntOr(data["attributed"], 0);
            return result;
        }

        /// <summary>
        /// Parses the token's string form, so both 7 and "7" give 7. A value like 7.5, true or a
        /// number past Int32 range fails TryParse and returns the fallback.
        /// </summary>
        private static Int32 IntOr(JToken t, Int32 fallback)
        {
            if (t == null || t.Type == JTokenType.Null) return fallback;
            Int32 parsed;
            if (!Int32.TryParse(t.ToString(), out parsed)) return fallback;
            return parsed;
        }

        /// <summary>
        /// A string token yields its text without quotes. The result is trimmed and never null.
        /// </summary>
        private static String StringOrEmpty(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return String.Empty;
            return (t.ToString() ?? String.Empty).Trim();
        }

        /// <summary>
        /// Attach the plugin-side fare breakdown (ticketing type + repriced base /
        /// taxes / currency) to a book-option body. Fields are omitted entirely when there is
        /// no value for them.
        /// </summary>
        private static void AddFareDetail(JObject body, String ticketBy, Double? baseFare,
            Double? taxes, String currency)
        {
            // Empty strings count as absent. Numeric fields are sent whenever HasValue, even when
            // the value is 0.
            if (!String.IsNullOrEmpty(ticketBy)) body["ticket_by"] = ticketBy;
            if (baseFare.HasValue) body["repriced_base"] = baseFare.Value;
            if (taxes.HasValue) body["repriced_taxes"] = taxes.Value;
            if (!String.IsNullOrEmpty(currency)) body["repriced_currency"] = currency;
        }

        /// <summary>
        /// The entity_id overload (no booking_id). A positive entity_id is sent with the
        /// book request; otherwise it is omitted.
        /// </summary>
        public BookResult BookOption(Int32 optionId, Double? repricedTotal, String recordLocator,
            IList<PassengerRef> passengers, Int32? entityId)
        {
            // Passes a null bookingId, so booking_id is left out.
            return BookOption(optionId, repricedTotal, recordLocator, passengers, entityId, null);
        }

        /// <summary>
        /// The booking_id overload: the saved booking for this PNR (an earlier Book+Issue).
        /// Null / non-positive booking_id is omitted, which means create new.
        /// </summary>
        public BookResult BookOption(Int32 optionId, Double? repricedTotal, String recordLocator,
            IList<PassengerRef> passengers, Int32? entityId, Int32? bookingId)
        {
            // All four fare-detail arguments are null, so AddFareDetail adds nothing and the body
            // matches one built without fare detail.
            return BookOption(optionId, repricedTotal, recordLocator, passengers, entityId, bookingId, null, null, null, null);
        }

        /// <summary>
        /// The full overload that every other BookOption overload reaches. It builds the body,
        /// posts it to book-option and hands the response to ParseBook.
        /// </summary>
        public BookResult BookOption(Int32 optionId, Double? repricedTotal, String recordLocator,
            IList<PassengerRef> passengers, Int32? entityId, Int32? bookingId, String ticketBy, Double? baseFare, Double? taxes, String currency)
        {
            JObject body = new JObject();
            body["quote_option_id"] = optionId;
            if (repricedTotal.HasValue) body["repriced_total"] = repricedTotal.Value;
            AddFareDetail(body, ticketBy, baseFare, taxes, currency);
            // record_locator is always written, unlike the optional keys around it.
            body["record_locator"] = recordLocator;
            // entity_id and booking_id are sent only when positive. For example, bookingId 0 omits
            // the key just as null does.
            if (entityId.HasValue && entityId.Value > 0) body["entity_id"] = entityId.Value;
            if (bookingId.HasValue && bookingId.Value > 0) body["booking_id"] = bookingId.Value;
            JObject bookingData = new JObject();
            // Passengers sit under booking_data. RepriceOnly never sends booking_data, which is
            // how the two kinds of book-option request differ.
            bookingData["passengers"] = PassengersJson(passengers);
            body["booking_data"] = bookingData;

            JObject resp = http.Post(BookOptionPath, body);
            // Passing the caller's locator lets ParseBook keep it when the response has no
            // record_locator, or when the call fails.
            return ParseBook(resp, recordLocator);
        }

        /// <summary>
        /// The "price only" half of book-option: POST book-option WITHOUT booking_data
        /// and with reprice_only=true, reading back the reprice status. A reprice block comes
        /// back as Success=false/RepriceBlocked.
        /// </summary>
        public BookResult RepriceOnly(Int32 optionId, JToken repricedTotal)
        {
            return RepriceOnly(optionId, repricedTotal, null, null, null, null);
        }

        /// <summary>
        /// repricedTotal is a JToken written as-is, so whatever shape the caller passes goes
        /// through unchanged. BookOption, by contrast, omits the key when its Double? total has no
        /// value.
        /// </summary>
        public BookResult RepriceOnly(Int32 optionId, JToken repricedTotal, String ticketBy, Double? baseFare, Double? taxes, String currency)
        {
            JObject body = new JObject();
            body["quote_option_id"] = optionId;
            body["repriced_total"] = repricedTotal;
            body["reprice_only"] = true;
            AddFareDetail(body, ticketBy, baseFare, taxes, currency);
            JObject resp = http.Post(BookOptionPath, body);
            // No locator is passed, so RecordLocator on the result comes only from the response's
            // record_locator field.
            return ParseBook(resp, null);
        }

        /// <summary>
        /// POST the quote-less PNR view to /api/v1/plugin/pnr-sync and return the raw JSON
        /// response. The payload is copied and a positive booking_id is added; null (or
        /// non-positive) booking_id is left out, which means create-new.
        /// </summary>
        public JObject SyncPnr(JObject payload, Int32? bookingId)
        {
            // Deep-cloning keeps the caller's payload unchanged when booking_id is added. A null
            // payload posts {}, plus booking_id if it is positive. The raw response is returned
            // and may be null.
            JObject body = payload != null ? (JObject)payload.DeepClone() : new JObject();
            if (bookingId.HasValue && bookingId.Value > 0) body["booking_id"] = bookingId.Value;
            return http.Post(PnrSyncPath, body);
        }

        /// <summary>
        /// GET the option-context endpoint and return its data object, or null on
        /// failure (non-positive id, no response, no data object).
        /// </summary>
        public JObject GetQuoteOptionContext(Int32 optionId)
        {
            // A non-positive id returns null without any request.
            if (optionId <= 0) return null;
            JObject resp = http.Get(QuoteOptionPath + optionId);
            if (resp == null) return null;
            // The as-cast gives null when data is missing or is not an object.
            return resp["data"] as JObject;
        }

        private static JArray PassengersJson(IList<PassengerRef> passengers)
        {
            JArray arr = new JArray();
            if (passengers == null) return arr;
            foreach (PassengerRef p in passengers)
            {
                // Null entries and entries with an empty Name are skipped, so the array can be
                // shorter than the input list. The other fields are added only when non-empty.
                if (p == null || String.IsNullOrEmpty(p.Name)) continue;
                JObject po = new JObject();
                po["name"] = p.Name;
                if (!String.IsNullOrEmpty(p.PassengerType)) po["passenger_type"] = p.PassengerType;
                if (!String.IsNullOrEmpty(p.Title)) po["title"] = p.Title;
                if (!String.IsNullOrEmpty(p.FirstName)) po["first_name"] = p.FirstName;
                if (!String.IsNullOrEmpty(p.LastName)) po["last_name"] = p.LastName;
                if (!String.IsNullOrEmpty(p.Email)) po["email"] = p.Email;
                if (!String.IsNullOrEmpty(p.Phone)) po["phone"] = p.Phone;
                arr.Add(po);
            }
            return arr;
        }

        private static FareShopResult ParseFareShop(JObject resp, Int32 quoteId)
        {
            // QuoteId is filled before parsing so that failed results still carry the requested
            // quote id.
            FareShopResult result = new FareShopResult { QuoteId = quoteId };
            JToken data = resp != null ? resp["data"] : null;
            if (data != null && data.Type == JTokenType.Object)
            {
                result.Success = true;
                // An absent quote_id keeps the requested id, an absent created gives 0, and an
                // absent quote_option_ids leaves the list empty.
                result.QuoteId = data["quote_id"] != null ? data["quote_id"].Value<Int32>() : quoteId;
                result.Created = data["created"] != null ? data["created"].Value<Int32>() : 0;
                JArray ids = data["quote_option_ids"] as JArray;
                if (ids != null)
                {
                    foreach (JToken id in ids)
                    {
                        result.QuoteOptionIds.Add(id.Value<Int32>());
                    }
                }
                return result;
            }

            result.Success = false;
            // The code and message are written straight into the result's fields through the out
            // parameters.
            ApplyError(resp, out result.ErrorCode, out result.ErrorMessage);
            return result;
        }

        private static BookResult ParseBook(JObject resp, String recordLocator)
        {
            // RecordLocator starts as the caller's value, and a response record_locator replaces
            // it on success.
            BookResult result = new BookResult { RecordLocator = recordLocator };
            JToken data = resp != null ? resp["data"] : null;
            if (data != null && data.Type == JTokenType.Object)
            {
                result.Success = true;
                // booking_id and passengers default to 0, and reprice_status defaults to "", when
                // absent from data.
                result.BookingId = data["booking_id"] != null ? data["booking_id"].Value<Int32>() : 0;
                result.RecordLocator = data["record_locator"] != null ? data["record_locator"].ToString() : recordLocator;
                result.RepriceStatus = data["reprice_status"] != null ? data["reprice_status"].ToString() : "";
                result.Passengers = data["passengers"] != null ? data["passengers"].Value<Int32>() : 0;
                return result;
            }

            // RepriceBlocked is set only on this failure path, by an exact, case-sensitive match
            // of the code, so "reprice_blocked" would not set it.
            result.Success = false;
            ApplyError(resp, out result.ErrorCode, out result.ErrorMessage);
            // A failure with code REPRICE_BLOCKED is surfaced as a dedicated marker so the
            // caller can show the reprice message and apply nothing.
            result.RepriceBlocked = result.ErrorCode == "REPRICE_BLOCKED";
            return result;
        }

        /// <summary>
        /// The org's allowed sale currencies, read from the sweep-status currencies
        /// field (three-letter codes, upper-cased, without duplicates). Empty list on any failure.
        /// </summary>
        public List<String> GetOrgSaleCurrencies()
        {
            List<String> result = new List<String>();
            // The try covers both the GET and the parsing. On an exception the warning is logged
            // and whatever codes were already collected are returned.
            try
            {
                JObject resp = http.Get("/api/v1/plugin/sweep-status");
                JToken data = resp != null ? resp["data"] : null;
                JArray arr = data != null ? data["currencies"] as JArray : null;
                if (arr == null) return result;
                foreach (JToken t in arr)
                {
                    // Each entry is trimmed and upper-cased before the length check. For example
                    // [" usd", "USD", "EURO", "gbp"] gives ["USD", "GBP"], in first-seen order.
                    string code = t != null ? (t.ToString() ?? string.Empty).Trim().ToUpperInvariant() : string.Empty;
                    if (code.Length == 3 && !result.Contains(code)) result.Add(code);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warn("SalesReport.currencies", "could not read org currencies: " + ex.Message, null);
            }
            return result;
        }

        // ------------------------------------------------------------------
        // Queue-awareness sweep endpoints.
        // ------------------------------------------------------------------

        /// <summary>GET queue-config. Returns null on failure (LastErrorMessage set).</summary>
        public QueueConfig GetQueueConfig(String pcc, String workstation, String trigger)
        {
            // Every value is escaped with Uri.EscapeDataString. Null pcc and workstation are sent
            // as empty values, and an empty trigger becomes HUMAN.
            String path = QueueConfigPath
                + "?pcc=" + Uri.EscapeDataString(pcc ?? String.Empty)
                + "&workstation=" + Uri.EscapeDataString(workstation ?? String.Empty)
                + "&trigger=" + Uri.EscapeDataString(String.IsNullOrEmpty(trigger) ? "HUMAN" : trigger);
            JObject resp = http.Get(path);
            JToken data = resp != null ? resp["data"] : null;
            if (data == null || data.Type != JTokenType.Object)
            {
                String code, error;
                ApplyError(resp, out code, out error);
                // ApplyError always produces a message, but code may be null, which is stored as
                // String.Empty.
                LastErrorMessage = String.IsNullOrEmpty(error) ? String.Empty : error;
                LastErrorCode = String.IsNullOrEmpty(code) ? String.Empty : code;
                DiagnosticLog.Warn("QueueSweep.config", error, new { pcc, code });
                return null;
            }

            QueueConfig cfg = new QueueConfig();
            // The defaults differ: an absent sweep_enabled means enabled, while an absent
            // lease_granted or baseline_done means false.
            cfg.SweepEnabled = data["sweep_enabled"] == null || data["sweep_enabled"].Value<Boolean>();
            cfg.LeaseGranted = data["lease_granted"] != null && data["lease_granted"].Value<Boolean>();
            cfg.BaselineDone = data["baseline_done"] != null && data["baseline_done"].Value<Boolean>();
            // When the key is absent, SweepIntervalMinutes keeps whatever value a new QueueConfig
            // has.
            if (data["sweep_interval_minutes"] != null)
            {
                cfg.SweepIntervalMinutes = data["sweep_interval_minutes"].Value<Int32>();
            }
            // sweep_mode / LD window / scratch queue for the mode-driven trigger.
            if (data["sweep_mode"] != null)
            {
                // A blank or whitespace-only mode leaves SweepMode at its QueueConfig default.
                String sweepMode = (data["sweep_mode"].ToString() ?? String.Empty).Trim();
                if (sweepMode.Length > 0) cfg.SweepMode = sweepMode;
            }
            Int32 scratchQueueParsed;
            // ScratchQueue is set only when the value is non-null and parses as an integer;
            // otherwise the default stays.
            if (data["scratch_queue"] != null && data["scratch_queue"].Type != JTokenType.Null
                && Int32.TryParse(data["scratch_queue"].ToString(), out scratchQueueParsed))
            {
                cfg.ScratchQueue = scratchQueueParsed;
            }
            // Missing or null values become empty strings, and present values are trimmed.
            cfg.LdWindowStart = StringOrEmpty(data["ld_window_start"]);
            cfg.LdWindowEnd = StringOrEmpty(data["ld_window_end"]);
            cfg.LeaseRefusedReason = StringOrEmpty(data["lease_refused_reason"]);

            // Only queues with is_active true and a parsable queue_number are kept. For example
            // [{queue_number:"12", is_active:true}, {queue_number:5, is_active:false}] adds only
            // 12.
            JArray queues = data["queues"] as JArray;
            if (queues != null)
            {
                foreach (JToken q in queues)
                {
                    Int32 queueNumber;
                    if (q["is_active"] != null && q["is_active"].Value<Boolean>()
                        && q["queue_number"] != null && Int32.TryParse(q["queue_number"].ToString(), out queueNumber))
                    {
                        cfg.ActiveQueues.Add(queueNumber);
                    }
                }
            }
            return cfg;
        }

        /// <summary>POST queue-events. Ok=false on failure.</summary>
        public SweepPostResult PostQueueEvents(JObject body)
        {
            // The body is posted exactly as the caller built it.
            SweepPostResult result = new SweepPostResult();
            JObject resp = http.Post(QueueEventsPath, body);
            JToken data = resp != null ? resp["data"] : null;
            if (data == null || data.Type != JTokenType.Object)
            {
                String code, error;
                ApplyError(resp, out code, out error);
                result.Ok = false;
                result.ErrorMessage = error;
                return result;
            }

            result.Ok = true;
            // baseline is false when absent, and each counter is 0 when absent or unparsable.
            result.Baseline = data["baseline"] != null && data["baseline"].Value<Boolean>();
            result.Opened = IntOf(data["opened"]);
            result.Bumped = IntOf(data["bumped"]);
            result.Cleared = IntOf(data["cleared"]);
            result.QueuesBaselined = IntOf(data["queues_baselined"]);
            result.ActivitiesEmitted = IntOf(data["activities_emitted"]);
            JArray known = data["known"] as JArray;
            JArray unknown = data["unknown"] as JArray;
            // Only the lengths of known and unknown are kept; their contents are not read. A
            // missing array counts as 0.
            result.Known = known == null ? 0 : known.Count;
            result.Unknown = unknown == null ? 0 : unknown.Count;
            return result;
        }

        // POST /api/v1/plugin/sales-report. The body is the full event set computed
        // plugin-side; Ok=false on failure.
        public SalesReportResult PostSalesReport(JObject body)
        {
            SalesReportResult result = new SalesReportResult();
            JObject resp = http.Post(SalesReportPath, body);
            JToken data = resp != null ? resp["data"] : null;
            if (data == null || data.Type != JTokenType.Object)
            {
                String code, error;
                ApplyError(resp, out code, out error);
                result.Ok = false;
                result.ErrorMessage = error;
                return result;
            }

            result.Ok = true;
            // Status stays null when absent, while every counter falls back to 0.
            result.Status = data["status"] == null ? null : data["status"].ToString();
            result.SalesReportId = IntOf(data["sales_report_id"]);
            result.LineCount = IntOf(data["line_count"]);
            result.Matched = IntOf(data["matched"]);
            result.Unmatched = IntOf(data["unmatched"]);
            result.Voids = IntOf(data["voids"]);
            result.Exchanges = IntOf(data["exchanges"]);
            result.Refunds = IntOf(data["refunds"]);
            result.TicketsWithoutHmpr = IntOf(data["tickets_without_hmpr"]);
            // Replaced is true only for a real JSON boolean true, so the string "true" gives
            // false.
            result.Replaced = data["replaced"] != null
                && data["replaced"].Type == JTokenType.Boolean
                && data["replaced"].Value<Boolean>();
            return result;
        }

        /// <summary>
        /// Same parsing as IntOr, with the fallback fixed at 0.
        /// </summary>
        private static Int32 IntOf(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return 0;
            Int32 parsed;
            if (!Int32.TryParse(t.ToString(), out parsed)) return 0;
            return parsed;
        }

        /// <summary>
        /// Fills code and message in order of precedence: an object-shaped error supplies both, a
        /// scalar error supplies only the message. If the message is still empty, a generic text is
        /// used, naming the response's status when present. For example {"status":503} with no
        /// error gives "Request failed (HTTP 503).". On return the message is never empty; code is
        /// set only from an object error.
        /// </summary>
        private static void ApplyError(JObject resp, out String code, out String message)
        {
            code = null;
            message = null;
            if (resp == null)
            {
                // A null response means the Get or Post call returned nothing, and code stays
                // null.
                message = "No response from server.";
                return;
            }
            JToken err = resp["error"];
            if (err != null && err.Type == JTokenType.Object)
            {
                code = err["code"] != null ? err["code"].ToString() : null;
                message = err["message"] != null ? err["message"].ToString() : null;
            }
            else if (err != null)
            {
                // A non-object error, such as a plain string, becomes the message with no code.
                message = err.ToString();
            }
            if (String.IsNullOrEmpty(message))
            {
                message = resp["status"] != null ? "Request failed (HTTP " + resp["status"] + ")." : "Request failed.";
            }
        }
    }
}
