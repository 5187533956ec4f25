// Stand-in for the Lorrefen API server (not available here): the sales endpoints (pnr-sync,
// fare-shop-options, quote-option, book-option, sales-report), answered from the org's bookings,
// the quote options posted to it and the reports it has received.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Lorrefen.Stubs.LorrefenApi
{
    /// <summary>
    /// Sales state: the quote options posted per quote, and the sales reports per PCC and date.
    /// Bookings live on each org (seeded from the accounts, added by pnr-sync and book-option).
    /// </summary>
    public partial class ApiServer
    {
        private const double DefaultTolerancePercent = 2.0;

        private readonly Dictionary<int, JObject> quoteOptions = new Dictionary<int, JObject>();
        private readonly Dictionary<string, JObject> salesReports = new Dictionary<string, JObject>();

        private static readonly string[] EventKinds = { "SALE", "VOID", "EXCHANGE", "REFUND" };

        private JObject NewBooking(Org org, string locator, string pcc, string created)
        {
            JObject b = new JObject();
            b["booking_id"] = nextBookingId++;
            b["locator"] = locator;
            b["pcc"] = pcc;
            b["created"] = created.Length > 0 ? created : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            b["status"] = "active";
            b["tickets"] = new JArray();
            org.Bookings.Add(b);
            return b;
        }

        /// <summary>
        /// POST pnr-sync: keep the booking by locator (a positive booking_id finds an existing one
        /// when the locator is new). CREATED on first sight, CHANGED when the segments differ from
        /// the last sync, UNCHANGED otherwise; segments_updated counts segments added, changed or gone.
        /// </summary>
        private Reply PnrSync(Org org, JObject body)
        {
            string locator = Str(body["record_locator"]).ToUpperInvariant();
            if (locator.Length == 0) return Fail(400, "VALIDATION_ERROR", "record_locator is required.");
            string pcc = Str(body["pcc"]).ToUpperInvariant();
            if (pcc.Length > 0 && !org.Pccs().Contains(pcc)) return PccMismatch(org, pcc);

            JObject booking = org.FindByLocator(locator);
            int bookingId = IntOf(body["booking_id"], 0);
            if (booking == null && bookingId > 0)
            {
                booking = org.FindById(bookingId);
                if (booking == null) return Fail(404, "NOT_FOUND", "No booking " + bookingId + " in this organisation.");
                booking["locator"] = locator;
            }
            bool created = booking == null;
            if (created)
            {
                string owner = pcc.Length > 0 ? pcc : Str(body["gds_owning_pcc"]).ToUpperInvariant();
                booking = NewBooking(org, locator, owner, DateKey(body["gds_creation_date"]));
            }
            else if (Str(booking["pcc"]).Length == 0 && pcc.Length > 0)
            {
                booking["pcc"] = pcc;
            }

            JArray segments = body["segments"] as JArray ?? new JArray();
            Dictionary<string, JToken> before = new Dictionary<string, JToken>();
            JArray held = booking["segments"] as JArray;
            if (held != null)
            {
                foreach (JToken s in held) before[Str(s["segment_order"])] = s;
            }
            int updated = 0;
            HashSet<string> sent = new HashSet<string>();
            foreach (JToken s in segments)
            {
                string order = Str(s["segment_order"]);
                sent.Add(order);
                JToken old;
                if (!before.TryGetValue(order, out old) || !JToken.DeepEquals(old, s)) updated++;
            }
            foreach (string order in before.Keys)
            {
                if (!sent.Contains(order)) updated++;
            }
            booking["segments"] = segments.DeepClone();
            if (body["passengers"] is JArray) booking["passengers"] = body["passengers"].DeepClone();
            MergeTickets(booking, body["tickets"] as JArray);

            JObject data = new JObject();
            data["record_locator"] = locator;
            data["booking_id"] = IntOf(booking["booking_id"], 0);
            data["reverify_status"] = created ? "CREATED" : (updated > 0 ? "CHANGED" : "UNCHANGED");
            data["segments_updated"] = updated;
            data["needs_client"] = Bool(booking["needs_client"], false);
            data["has_fees"] = Bool(booking["has_fees"], true);
            return Ok(data);
        }

        /// <summary>Add or update the booking's tickets by ticket number (digits only).</summary>
        private static void MergeTickets(JObject booking, JArray tickets)
        {
            if (tickets == null) return;
            JArray held = booking["tickets"] as JArray;
            if (held == null)
            {
                held = new JArray();
                booking["tickets"] = held;
            }
            foreach (JToken t in tickets)
            {
                string number = Digits(Str(t["ticket_number"]));
                if (number.Length == 0) continue;
                JObject ticket = null;
                foreach (JToken h in held)
                {
                    if (Str(h["ticket_number"]) == number) ticket = (JObject)h;
                }
                if (ticket == null)
                {
                    ticket = new JObject();
                    ticket["ticket_number"] = number;
                    held.Add(ticket);
                }
                ticket["status"] = Str(t["status"]).Length > 0 ? Str(t["status"]).ToUpperInvariant() : "ISSUED";
                if (DateKey(t["issue_date"]).Length > 0) ticket["issue_date"] = DateKey(t["issue_date"]);
                if (Num(t["fare_amount"]).HasValue) ticket["fare_amount"] = Num(t["fare_amount"]).Value;
                if (Num(t["tax_amount"]).HasValue) ticket["tax_amount"] = Num(t["tax_amount"]).Value;
                if (Num(t["total_amount"]).HasValue) ticket["total_amount"] = Num(t["total_amount"]).Value;
                if (Str(t["fare_currency"]).Length > 0) ticket["currency"] = Str(t["fare_currency"]).ToUpperInvariant();
                if (Str(t["passenger_name"]).Length > 0) ticket["passenger_name"] = Str(t["passenger_name"]);
            }
        }

        /// <summary>POST fare-shop-options: keep each option under the quote and give it an id.</summary>
        private Reply FareShopOptions(Org org, JObject body)
        {
            int quoteId = IntOf(body["quote_id"], 0);
            if (quoteId <= 0) return Fail(400, "VALIDATION_ERROR", "quote_id must be a positive integer.");
            JArray options = body["options"] as JArray;
            if (options == null) return Fail(400, "VALIDATION_ERROR", "options must be an array.");
            foreach (JToken o in options)
            {
                if (o.Type != JTokenType.Object) return Fail(400, "VALIDATION_ERROR", "each option must be an object.");
            }

            JArray ids = new JArray();
            foreach (JToken o in options)
            {
                int id = nextOptionId++;
                JObject stored = new JObject();
                stored["quote_option_id"] = id;
                stored["quote_id"] = quoteId;
                stored["org_id"] = org.Id;
                stored["option"] = o.DeepClone();
                quoteOptions[id] = stored;
                ids.Add(id);
            }
            JObject data = new JObject();
            data["quote_id"] = quoteId;
            data["created"] = ids.Count;
            data["quote_option_ids"] = ids;
            return Ok(data);
        }

        private JObject FindOption(Org org, int id)
        {
            JObject stored;
            if (!quoteOptions.TryGetValue(id, out stored) || IntOf(stored["org_id"], 0) != org.Id) return null;
            return stored;
        }

        /// <summary>The option's total: total_fare, else base_fare + taxes.</summary>
        private static double OptionTotal(JObject option)
        {
            double? total = Num(option["total_fare"]);
            if (total.HasValue && total.Value > 0) return total.Value;
            return (Num(option["base_fare"]) ?? 0) + (Num(option["taxes"]) ?? 0);
        }

        private double Tolerance(Org org, JObject option)
        {
            return Num(option["reprice_tolerance_percent"]) ?? Num(org.Account["reprice_tolerance_percent"]) ?? DefaultTolerancePercent;
        }

        /// <summary>GET quote-option/{id}: the stored option's money, its quote and its booking if booked.</summary>
        private Reply QuoteOption(Org org, string idText)
        {
            int id;
            JObject stored = int.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? FindOption(org, id) : null;
            if (stored == null) return Fail(404, "NOT_FOUND", "No quote option " + idText + ".");
            JObject option = (JObject)stored["option"];

            JObject data = new JObject();
            data["quote_option_id"] = id;
            data["quote_id"] = IntOf(stored["quote_id"], 0);
            data["currency"] = Str(option["currency"]).ToUpperInvariant();
            data["total"] = OptionTotal(option);
            data["base_fare"] = Num(option["base_fare"]) ?? 0;
            data["taxes"] = Num(option["taxes"]) ?? 0;
            data["reprice_tolerance_percent"] = Tolerance(org, option);
            if (IntOf(stored["booking_id"], 0) > 0)
            {
                data["booking_id"] = IntOf(stored["booking_id"], 0);
                data["record_locator"] = Str(stored["record_locator"]);
            }
            data["option"] = option.DeepClone();
            return Ok(data);
        }

        /// <summary>
        /// POST book-option: check the repriced total against the option (OK when equal,
        /// WITHIN_TOLERANCE inside the tolerance, REPRICE_BLOCKED beyond it or in another currency,
        /// NOT_REPRICED without one). reprice_only stops there; otherwise the booking is created or
        /// updated (by booking_id, else by record_locator) with the passengers sent.
        /// </summary>
        private Reply BookOption(Org org, JObject body)
        {
            int id = IntOf(body["quote_option_id"], 0);
            JObject stored = FindOption(org, id);
            if (stored == null) return Fail(404, "NOT_FOUND", "No quote option " + id + ".");
            JObject option = (JObject)stored["option"];

            double quoted = OptionTotal(option);
            string currency = Str(option["currency"]).ToUpperInvariant();
            double tolerance = Tolerance(org, option);
            double? repriced = Num(body["repriced_total"]);
            string repricedCurrency = Str(body["repriced_currency"]).ToUpperInvariant();

            string status = "NOT_REPRICED";
            if (repriced.HasValue)
            {
                double diff = Math.Abs(repriced.Value - quoted);
                double percent = quoted > 0 ? diff / quoted * 100.0 : (diff < 0.005 ? 0 : 100);
                JObject detail = new JObject();
                detail["quoted_total"] = quoted;
                detail["repriced_total"] = repriced.Value;
                detail["currency"] = currency;
                detail["difference_percent"] = Math.Round(percent, 2);
                detail["tolerance_percent"] = tolerance;
                if (repricedCurrency.Length > 0 && currency.Length > 0 && repricedCurrency != currency)
                {
                    detail["repriced_currency"] = repricedCurrency;
                    return Fail(422, "REPRICE_BLOCKED", "The fare was repriced in " + repricedCurrency
                        + " but the option is in " + currency + ".", detail);
                }
                if (percent > tolerance)
                {
                    return Fail(422, "REPRICE_BLOCKED", "The fare changed from "
                        + quoted.ToString("0.00", CultureInfo.InvariantCulture) + " to "
                        + repriced.Value.ToString("0.00", CultureInfo.InvariantCulture) + " " + currency + " ("
                        + Math.Round(percent, 2).ToString(CultureInfo.InvariantCulture) + "%, more than the "
                        + tolerance.ToString(CultureInfo.InvariantCulture) + "% allowed).", detail);
                }
                status = diff < 0.005 ? "OK" : "WITHIN_TOLERANCE";
            }

            JObject data = new JObject();
            if (Bool(body["reprice_only"], false))
            {
                data["reprice_status"] = status;
                data["passengers"] = 0;
                data["booking_id"] = 0;
                data["record_locator"] = Str(stored["record_locator"]);
                return Ok(data);
            }

            JToken bookingData = body["booking_data"];
            JArray passengers = bookingData != null && bookingData.Type == JTokenType.Object ? bookingData["passengers"] as JArray : null;
            if (passengers == null || passengers.Count == 0)
                return Fail(400, "VALIDATION_ERROR", "booking_data.passengers must list at least one passenger.");

            string locator = Str(body["record_locator"]).ToUpperInvariant();
            int bookingId = IntOf(body["booking_id"], 0);
            JObject booking;
            if (bookingId > 0)
            {
                booking = org.FindById(bookingId);
                if (booking == null) return Fail(404, "NOT_FOUND", "No booking " + bookingId + " in this organisation.");
            }
            else
            {
                booking = org.FindByLocator(locator);
            }
            if (booking == null) booking = NewBooking(org, locator, string.Empty, string.Empty);
            if (locator.Length > 0) booking["locator"] = locator;
            booking["quote_option_id"] = id;
            booking["total"] = repriced ?? quoted;
            booking["currency"] = repricedCurrency.Length > 0 ? repricedCurrency : currency;
            booking["passengers"] = passengers.DeepClone();
            if (IntOf(body["entity_id"], 0) > 0) booking["entity_id"] = IntOf(body["entity_id"], 0);
            if (Str(body["ticket_by"]).Length > 0) booking["ticket_by"] = Str(body["ticket_by"]);
            stored["booking_id"] = booking["booking_id"];
            stored["record_locator"] = booking["locator"];

            data["booking_id"] = IntOf(booking["booking_id"], 0);
            data["record_locator"] = Str(booking["locator"]);
            data["reprice_status"] = status;
            data["passengers"] = passengers.Count;
            return Ok(data);
        }

        /// <summary>
        /// POST sales-report: one day's report for a PCC. Lines are matched by ticket number (digits
        /// only) against every ticket the org holds; tickets_without_hmpr counts held tickets of the
        /// PCC issued on report_date that the report lacks. A second report for the same PCC and date
        /// replaces the first and keeps its id.
        /// </summary>
        private Reply SalesReport(Org org, JObject body)
        {
            string pcc = Str(body["pcc"]).ToUpperInvariant();
            if (!org.Pccs().Contains(pcc)) return PccMismatch(org, pcc);
            DateTime day;
            string date = Str(body["report_date"]);
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                return Fail(400, "VALIDATION_ERROR", "report_date must be yyyy-MM-dd.");
            string currency = Str(body["currency"]).ToUpperInvariant();
            List<string> currencies = org.Currencies();
            if (currency.Length > 0 && currencies.Count > 0 && !currencies.Contains(currency))
            {
                JObject allowed = new JObject();
                allowed["currencies"] = new JArray(currencies.ToArray());
                return Fail(422, "CURRENCY_NOT_ALLOWED", "Currency " + currency + " is not a sale currency of this organisation.", allowed);
            }
            JArray events = body["events"] as JArray;
            if (events == null) return Fail(400, "VALIDATION_ERROR", "events must be an array.");

            HashSet<string> held = new HashSet<string>();
            foreach (JObject b in org.Bookings)
            {
                JArray tickets = b["tickets"] as JArray;
                if (tickets == null) continue;
                foreach (JToken t in tickets) held.Add(Str(t["ticket_number"]));
            }

            int matched = 0, unmatched = 0, voids = 0, exchanges = 0, refunds = 0;
            HashSet<string> reported = new HashSet<string>();
            for (int i = 0; i < events.Count; i++)
            {
                string kind = Str(events[i]["kind"]).ToUpperInvariant();
                if (Array.IndexOf(EventKinds, kind) < 0)
                    return Fail(400, "VALIDATION_ERROR", "events[" + i + "].kind must be SALE, VOID, EXCHANGE or REFUND.");
                if (kind == "VOID") voids++;
                if (kind == "EXCHANGE") exchanges++;
                if (kind == "REFUND") refunds++;
                string number = Digits(Str(events[i]["ticket_number"]));
                if (number.Length > 0) reported.Add(number);
                if (number.Length > 0 && held.Contains(number)) matched++; else unmatched++;
            }

            int withoutHmpr = 0;
            foreach (JObject b in org.Bookings)
            {
                JArray tickets = b["tickets"] as JArray;
                if (Str(b["pcc"]) != pcc || tickets == null) continue;
                foreach (JToken t in tickets)
                {
                    string number = Str(t["ticket_number"]);
                    if (number.Length > 0 && Str(t["issue_date"]) == date && !reported.Contains(number)) withoutHmpr++;
                }
            }

            string key = PccKey(org, pcc) + "|" + date;
            JObject previous;
            bool replaced = salesReports.TryGetValue(key, out previous);
            int reportId = replaced ? IntOf(previous["sales_report_id"], 0) : nextReportId++;
            JObject stored = new JObject();
            stored["sales_report_id"] = reportId;
            stored["report"] = body.DeepClone();
            salesReports[key] = stored;

            JObject data = new JObject();
            data["status"] = "ACCEPTED";
            data["sales_report_id"] = reportId;
            data["line_count"] = events.Count;
            data["matched"] = matched;
            data["unmatched"] = unmatched;
            data["voids"] = voids;
            data["exchanges"] = exchanges;
            data["refunds"] = refunds;
            data["tickets_without_hmpr"] = withoutHmpr;
            data["replaced"] = replaced;
            return Ok(data);
        }
    }
}
