/*
 * Builds a JSON sync payload from a Travelport booking file, posts it to the sales API, and turns
 * the response into a status object or a short terminal message. BuildPnrSyncPayload runs a
 * PnrExtractor over the booking file and maps its pnr section's segments, passengers, contact and
 * tickets into snake_case fields. It then attaches fare records from GalileoFareService and gives
 * each fare a supplier descriptor scoped to that fare's own segment numbers. SyncBookingFile
 * checks for a live booking, signs in through PluginAuth, skips filing when there are neither
 * segments nor VOID or RFND tickets, and otherwise calls SalesApiClient; ReVerifyCurrent wraps it
 * for the current booking file. The small helpers turn missing JSON tokens and unreadable
 * booking-file properties into empty strings or zero rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Travelport.TravelData;
using Lorrefen.Frontdesk.Common;
using Lorrefen.TravMis.Common;
using Lorrefen.Frontdesk.DataLayer;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// Holds no instance state; each public call creates its own Utils and API client, so calls do
    /// not affect one another through this class.
    /// </summary>
    internal class BookingSyncService
    {
        /// <summary>
        /// Builds the body that SyncBookingFile posts and sends nothing itself. Passengers are
        /// mapped before tickets because MapTickets looks up names from the mapped list, and
        /// tickets before fares because each supplier descriptor reads plating carrier, ticket
        /// numbers and net-fare flags from the filed tickets.
        /// </summary>
        public JObject BuildPnrSyncPayload(BookingFile bf)
        {
            var utils = new Utils();
            // Agency details are loaded on this Utils before it is handed to the extractor and
            // before its PCC, agent id and country code are read below.
            utils.GetAgencyInformation();
            // A missing or non-object pnr section gives an empty JObject, so the lookups below
            // return null and the payload falls back to booking-file values and empty collections.
            JObject pnr = new PnrExtractor(bf, utils).Extract()["pnr"] as JObject ?? new JObject();

            var body = new JObject();
            // The extracted locator wins; the booking file's RecordLocator is the fallback, and an
            // empty string is used when neither exists.
            body["record_locator"] = pnr["record_locator"] != null ? pnr["record_locator"].ToString() : (bf.RecordLocator ?? "");
            body["gds_source"]     = "1G";
            if (!string.IsNullOrEmpty(utils.AgencyPCC)) body["pcc"] = utils.AgencyPCC;
            if (!string.IsNullOrEmpty(utils.AgentId))   body["agent_sign"] = utils.AgentId;

            // Galileo provenance (1G creation/ownership data from the booking file).
            string owningPcc = BfString(bf, "OwningAgencyPcc");
            // The creator sign-on has the owning PCC stripped when it looks like the PCC plus two
            // characters; each provenance value is cut to the length given and left out when
            // empty.
            PutBounded(body, "gds_created_by_sign", StripPccPrefix(BfString(bf, "CreatorSignOn"), owningPcc), 12);
            PutBounded(body, "gds_created_duty_code", BfString(bf, "CreatorDutyCode"), 4);
            PutBounded(body, "gds_creating_iata", BfString(bf, "CreatingAgencyIata"), 12);
            PutBounded(body, "gds_owning_pcc", owningPcc, 10);
            // An empty result means the property was absent, unreadable or an unset date, so the
            // key is omitted.
            string createdOn = BfDateString(bf, "CreationDate");
            if (createdOn.Length > 0) body["gds_creation_date"] = createdOn;

            // Per-segment detail + booking-level earliest departure.
            JArray outSegs = new JArray();
            JArray exSegs = pnr["air_segments"] as JArray;
            string minDeparture = null;
            if (exSegs != null)
            {
                // order counts only object entries and is used for segment_order when the
                // extractor gave no segment_number.
                int order = 0;
                foreach (JToken st in exSegs)
                {
                    JObject s = st as JObject;
                    if (s == null) continue;
                    order++;
                    var outSeg = new JObject();
                    // BuildAirSupplierDescriptor parses this value and compares it with a fare's
                    // segment numbers; the running count is used only when segment_number is
                    // absent.
                    outSeg["segment_order"]   = s["segment_number"] ?? (JToken)order;
                    outSeg["segment_type"]    = "AIR";
                    outSeg["origin"]          = CodeOf(s["origin"]);
                    outSeg["destination"]     = CodeOf(s["destination"]);
                    outSeg["departure_date"]  = Str(s["departure"]);
                    outSeg["arrival_date"]    = Str(s["arrival"]);
                    outSeg["carrier"]         = Str(s["carrier_code"]);
                    outSeg["carrier_name"]    = Str(s["carrier_name"]);
                    outSeg["flight_number"]   = Str(s["flight_number"]);
                    outSeg["class"]           = Str(s["booking_class"]);
                    outSeg["cabin_class"]     = Str(s["cabin_class"]);
                    outSeg["status"]          = Str(s["status_code"]);
                    outSegs.Add(outSeg);
                    // Takes the first non-empty departure string in array order; no dates are
                    // compared.
                    if (minDeparture == null && !string.IsNullOrEmpty(Str(s["departure"])))
                        minDeparture = Str(s["departure"]);
                }
            }
            // segments is always set, possibly to an empty array; SyncBookingFile reads this key
            // to decide whether there is anything to file.
            body["segments"] = outSegs;
            if (!string.IsNullOrEmpty(minDeparture)) body["departure_date"] = minDeparture;

            JArray exPax = pnr["passengers"] as JArray;
            // Passengers are mapped before tickets so MapTickets can attach each ticket's
            // LAST/FIRST name by passenger number.
            JArray filedPax = MapPassengers(exPax);
            body["passengers"] = filedPax;

            // Contact is built from the raw extracted passengers because the mapped entries carry
            // no email or phone.
            JObject contact = BuildContact(exPax);
            if (contact != null) body["contact"] = contact;

            // Tickets are filed first so the fare records (below) can reference
            // ticket numbers and carry the supplier binding.
            JArray filedTickets = MapTickets(pnr["tickets"] as JArray, filedPax);
            if (filedTickets.Count > 0) body["tickets"] = filedTickets;

            // Per-quote 1G fare records.
            JArray filedFares = GalileoFareService.BuildSyncFares(bf);
            if (filedFares.Count > 0)
            {
                // Supplier descriptors are attached only when at least one ticket was filed; with
                // no tickets the fares go out without a supplier key.
                if (filedTickets != null && filedTickets.Count > 0)
                {
                    foreach (JToken faToken in filedFares)
                    {
                        JObject fa = faToken as JObject;
                        if (fa == null) continue;
                        // Fare-scoped supplier: descriptor built from the fare's
                        // own segments so a split itinerary never receives the
                        // other fare's carrier.
                        HashSet<int> scope = SegmentScopeOf(fa["segments"] as JArray);
                        // A null result in scoped mode means no segment whose segment_order is in
                        // the fare's scope has a carrier, for example when the fare lists segments
                        // 3 and 4 but the itinerary numbered them 1 and 2.
                        JObject faSup = BuildAirSupplierDescriptor(bf, outSegs, filedTickets, utils.AgencyCountryCode, scope);
                        // The retry runs only for a non-empty scope, since with a null scope the
                        // first call was already booking-wide and would return the same null
                        // again.
                        if (faSup == null && scope != null && scope.Count > 0)
                            faSup = BuildAirSupplierDescriptor(bf, outSegs, filedTickets, utils.AgencyCountryCode, null);
                        if (faSup != null) fa["supplier"] = faSup;
                    }
                }
                // Fares are filed even when no supplier descriptor could be built for them.
                body["fares"] = filedFares;
            }

            // Galileo per-PNR reporting data.
            JToken ticketTimeLimit = pnr["ticket_time_limit"];
            // ToString on a JSON null token yields an empty string, so a null time limit is left
            // out as well.
            if (ticketTimeLimit != null && !string.IsNullOrEmpty(ticketTimeLimit.ToString()))
                body["ticket_time_limit"] = ticketTimeLimit.ToString();

            return body;
        }

        // Fare-scoped supplier descriptor. The carrier and plating identity come
        // from the fare being recorded — its own segments and its own tickets.
        // Airline remittance is always BSP. The caller falls back to booking
        // scope when the fare's segment numbers don't match the extracted
        // itinerary. Null when no carrier is known.
        // scope: the fare's own segment numbers; null/empty reproduces the
        // booking-wide behaviour.
        private static JObject BuildAirSupplierDescriptor(BookingFile bf, JArray segments, JArray tickets, string market, HashSet<int> scope)
        {
            // Scoped mode filters both the carrier search and the ticket list; an empty set
            // behaves like null.
            bool scoped = scope != null && scope.Count > 0;
            string carrier = null; string carrierName = null;
            if (segments != null)
                foreach (JToken st in segments)
                {
                    JObject s = st as JObject; if (s == null) continue;
                    if (scoped)
                    {
                        int sn;
                        // In scoped mode a segment whose segment_order is not an integer is
                        // skipped, so only numbered segments can supply the carrier.
                        if (!(int.TryParse(Str(s["segment_order"]), out sn) && scope.Contains(sn))) continue;
                    }
                    string c = Str(s["carrier"]);
                    // The first matching segment with a carrier decides both validating and
                    // marketing carrier; later segments are not consulted.
                    if (!string.IsNullOrEmpty(c)) { carrier = c; carrierName = Str(s["carrier_name"]); break; }
                }
            if (string.IsNullOrEmpty(carrier)) return null;

            // When none of the booking's tickets cover this fare's segments, no
            // ticket data is filed rather than inheriting a sibling fare's
            // plating/ticket.
            if (scoped)
                tickets = ScopeTicketsToSegments(tickets, scope);

            var sup = new JObject();
            sup["kind"] = "AIR";
            sup["settlement"] = "BSP";
            // Market is the agency country code trimmed and upper-cased, e.g. " gb" becomes "GB".
            if (!string.IsNullOrEmpty(market)) sup["market"] = market.Trim().ToUpperInvariant();
            sup["validating_carrier"] = carrier;
            sup["marketing_carrier"] = carrier;
            if (!string.IsNullOrEmpty(carrierName)) sup["validating_carrier_name"] = carrierName;

            // Per ticket, plating_carrier is preferred and airline_code is the fallback; the first
            // ticket giving either one decides the plating carrier.
            string platingCarrierCode = null;
            if (tickets != null)
                foreach (JToken tt in tickets)
                {
                    JObject tj = tt as JObject; if (tj == null) continue;
                    string pc = Str(tj["plating_carrier"]);
                    if (string.IsNullOrEmpty(pc)) pc = Str(tj["airline_code"]);
                    if (!string.IsNullOrEmpty(pc)) { platingCarrierCode = pc; break; }
                }
            if (!string.IsNullOrEmpty(platingCarrierCode)) sup["plating_carrier"] = platingCarrierCode;

            // Any failure reading the form of payment is swallowed so the descriptor is still
            // returned; Enum.GetName gives null for a value with no named member, which leaves the
            // key out.
            try
            {
                if (bf != null && bf.FormOfPayment != null)
                {
                    string fop = Enum.GetName(typeof(TypeOfPayment), bf.FormOfPayment.TypeOfPayment);
                    if (!string.IsNullOrEmpty(fop)) sup["form_of_payment"] = fop;
                }
            }
            catch { }

            // These are the filed tickets, so the numbers are already dash-free; a scoped list
            // with no overlap is null here and no numbers are written.
            if (tickets != null && tickets.Count > 0)
            {
                var nums = new JArray();
                foreach (JToken tt in tickets)
                {
                    JObject tj = tt as JObject;
                    string n = tj != null ? Str(tj["ticket_number"]) : null;
                    if (!string.IsNullOrEmpty(n)) nums.Add(n);
                }
                if (nums.Count > 0) sup["ticket_numbers"] = nums;
            }

            // isNet becomes true when any ticket in scope has is_net_fare as a true JSON boolean.
            // fareType is taken from the first such ticket only, and since Str never returns null
            // an empty value there is kept and then omitted.
            bool isNet = false; string fareType = null;
            if (tickets != null)
                foreach (JToken tt in tickets)
                {
                    JObject tj = tt as JObject;
                    if (tj == null) continue;
                    if (tj["is_net_fare"] != null && tj["is_net_fare"].Type == JTokenType.Boolean && (bool)tj["is_net_fare"])
                    {
                        isNet = true;
                        if (fareType == null) fareType = Str(tj["fare_type"]);
                    }
                }
            // is_net_fare is always written, false when no tickets are in scope.
            sup["is_net_fare"] = isNet;
            if (isNet && !string.IsNullOrEmpty(fareType)) sup["fare_type"] = fareType;

            return sup;
        }

        // The fare's own segment numbers. Null for a fare with no recoverable
        // segments — callers then fall back to booking scope.
        private static HashSet<int> SegmentScopeOf(JArray segs)
        {
            if (segs == null || segs.Count == 0) return null;
            var scope = new HashSet<int>();
            foreach (JToken t in segs)
            {
                // Entries are parsed from their text, so 3 and "3" both count; zero, negatives and
                // non-numbers are dropped, e.g. ["1","x",0,2] gives {1,2}.
                int n; if (int.TryParse(t.ToString(), out n) && n > 0) scope.Add(n);
            }
            // A list with no usable numbers returns null rather than an empty set, so the caller
            // treats the fare as unscoped.
            return scope.Count > 0 ? scope : null;
        }

        // Keep the filed tickets that cover at least one of the fare's segment
        // numbers (ticket.segments reference the ticket coupon's segment
        // number). No overlap → null.
        private static JArray ScopeTicketsToSegments(JArray tickets, HashSet<int> scope)
        {
            // With no scope the input list is returned unchanged, which is the booking-wide case.
            if (tickets == null || scope == null || scope.Count == 0) return tickets;
            var kept = new JArray();
            foreach (JToken tt in tickets)
            {
                JObject tj = tt as JObject; if (tj == null) continue;
                // Tickets without a segments array are dropped; MapTickets writes segments only
                // when coupons yielded at least one positive segment number.
                JArray tsegs = tj["segments"] as JArray; if (tsegs == null) continue;
                foreach (JToken ts in tsegs)
                {
                    int n;
                    if (int.TryParse(ts.ToString(), out n) && scope.Contains(n))
                    {
                        // break keeps each ticket at most once even when several of its segments
                        // fall inside the scope.
                        kept.Add(tj);
                        break;
                    }
                }
            }
            return kept.Count > 0 ? kept : null;
        }

        /// <summary>
        /// The first object entry becomes the lead passenger; non-object entries are skipped and do
        /// not count toward numbering.
        /// </summary>
        private static JArray MapPassengers(JArray exPax)
        {
            var outPax = new JArray();
            if (exPax == null) return outPax;
            bool leadSet = false;
            foreach (JToken pt in exPax)
            {
                JObject p = pt as JObject; if (p == null) continue;
                var op = new JObject();
                // A missing passenger_number falls back to the 1-based position among mapped
                // entries, e.g. the second mapped passenger gets 2.
                op["passenger_number"] = p["passenger_number"] ?? (JToken)(outPax.Count + 1);
                string prefix = Str(p["prefix"]);
                string first  = Str(p["first_name"]);
                string last   = Str(p["last_name"]);
                if (!string.IsNullOrEmpty(prefix)) op["title"] = prefix;
                op["first_name"] = first;
                op["last_name"]  = last;
                // e.g. last "DOE", first "JANE", prefix "MS" gives "DOE/JANE MS"; MapTickets uses
                // this string as the ticket's passenger_name.
                op["passenger_name"] = ComposePassengerName(last, first, prefix);
                op["passenger_type"] = MapPtc(Str(p["passenger_type"]));
                // is_lead is set only on the first mapped passenger; the others carry no is_lead
                // key at all.
                if (!leadSet) { op["is_lead"] = true; leadSet = true; }
                outPax.Add(op);
            }
            return outPax;
        }

        /// <summary>
        /// Uses the first raw passenger only; if that entry is not an object or has no name, no
        /// contact is sent even when later passengers have one.
        /// </summary>
        private static JObject BuildContact(JArray exPax)
        {
            if (exPax == null || exPax.Count == 0) return null;
            JObject lead = exPax[0] as JObject; if (lead == null) return null;
            // Trim removes the joining space when one part is empty, e.g. first "JANE" with no
            // last name gives "JANE".
            string contactName = (Str(lead["first_name"]) + " " + Str(lead["last_name"])).Trim();
            if (string.IsNullOrEmpty(contactName)) return null;
            var contact = new JObject();
            contact["contact_name"] = contactName;
            string email = Str(lead["email"]);
            string phone = Str(lead["phone"]);
            if (!string.IsNullOrEmpty(email)) contact["email"] = email;
            if (!string.IsNullOrEmpty(phone)) contact["phone"] = phone;
            return contact;
        }

        /// <summary>
        /// Tickets without a number are skipped; every other ticket yields one filed object with
        /// amounts, equivalent-fare data, status, taxes, fare basis and any exchange details.
        /// </summary>
        private static JArray MapTickets(JArray exTickets, JArray mappedPax)
        {
            var outTkts = new JArray();
            if (exTickets == null) return outTkts;
            // Keys are passenger_number as text, so a ticket's passenger_number must print the
            // same way to find its name; 1 and "1" both give "1".
            var pnrNameMap = new Dictionary<string, string>();
            if (mappedPax != null)
                foreach (JToken m in mappedPax)
                {
                    JObject mj = m as JObject; if (mj == null) continue;
                    string num = Str(mj["passenger_number"]);
                    string nm  = Str(mj["passenger_name"]);
                    // A later passenger with the same number overwrites an earlier one in the map.
                    if (!string.IsNullOrEmpty(num) && !string.IsNullOrEmpty(nm)) pnrNameMap[num] = nm;
                }
            foreach (JToken tt in exTickets)
            {
                JObject t = tt as JObject; if (t == null) continue;
                // Dashes are removed before the empty check, so a number made only of dashes is
                // skipped.
                string ticketNum = Str(t["ticket_number"]).Replace("-", "");
                if (string.IsNullOrEmpty(ticketNum)) continue;
                var o = new JObject();
                o["ticket_number"] = ticketNum;
                if (t["passenger_number"] != null) o["passenger_number"] = t["passenger_number"];
                string pnrName;
                if (pnrNameMap.TryGetValue(Str(t["passenger_number"]), out pnrName)) o["passenger_name"] = pnrName;
                JArray couponNums = t["coupons"] as JArray;
                if (couponNums != null)
                {
                    // Coupon segment numbers are kept in coupon order, positive and de-duplicated,
                    // e.g. coupons on segments 1, 1, 2 give [1,2]; ScopeTicketsToSegments matches
                    // fare scopes against this list.
                    var segNums = new JArray(); var seen = new HashSet<int>();
                    foreach (JToken cn in couponNums)
                    {
                        JObject cj = cn as JObject; if (cj == null) continue;
                        int n;
                        if (int.TryParse(Str(cj["segment_number"]), out n) && n > 0 && seen.Add(n)) segNums.Add(n);
                    }
                    if (segNums.Count > 0) o["segments"] = segNums;
                }
                // airline_code is always written, as an empty string when absent.
                o["airline_code"] = Str(t["airline_code"]);
                string plating = Str(t["plating_carrier"]);
                if (!string.IsNullOrEmpty(plating)) o["plating_carrier"] = plating;
                double baseFare  = D(t["base_fare"]);
                string baseCurr  = Str(t["base_currency"]);
                double equivFare = D(t["equiv_fare"]);
                string equivCurr = Str(t["equiv_currency"]);
                double taxSum    = D(t["tax_total"]);
                double totalAmount = D(t["total_amount"]);
                // A missing or non-positive total is rebuilt as base plus tax, e.g. base 100 and
                // tax 20.5 give 120.5.
                if (totalAmount <= 0) totalAmount = baseFare + taxSum;
                o["fare_amount"] = baseFare;
                if (!string.IsNullOrEmpty(baseCurr)) o["fare_currency"] = baseCurr;
                o["tax_amount"]  = taxSum;
                o["total_amount"] = totalAmount;

                // Equivalent fare data is filed when base and equivalent currencies differ or when
                // base plus tax is more than 0.01 away from the total; otherwise the base fare is
                // reported as its own equivalent with rate 1.
                bool hasSeparateBase = !string.IsNullOrEmpty(equivCurr) && !string.IsNullOrEmpty(baseCurr)
                                       && !string.Equals(baseCurr, equivCurr, StringComparison.OrdinalIgnoreCase);
                bool baseMismatchesTotal = Math.Abs(baseFare + taxSum - totalAmount) > 0.01;
                if (hasSeparateBase || baseMismatchesTotal)
                {
                    // Without a positive equiv_fare the equivalent is derived as total minus tax,
                    // e.g. total 150 and tax 30 give 120.
                    double equivAmount = equivFare > 0 ? equivFare : totalAmount - taxSum;
                    o["equiv_fare_amount"] = equivAmount;
                    if (!string.IsNullOrEmpty(equivCurr)) o["equiv_fare_currency"] = equivCurr;
                    double rate = 0;
                    if (!string.IsNullOrEmpty(baseCurr) && !string.IsNullOrEmpty(equivCurr))
                        rate = GetExchangeRate(baseCurr, equivCurr);
                    // When the rate lookup yields nothing the rate is inferred from the amounts,
                    // e.g. equivalent 120 over base 100 gives 1.2, then rounded to six decimals.
                    if (rate <= 0 && baseFare > 0 && equivAmount > 0) rate = equivAmount / baseFare;
                    if (rate > 0) o["exchange_rate"] = Math.Round(rate, 6);
                }
                else
                {
                    o["equiv_fare_amount"] = baseFare;
                    if (!string.IsNullOrEmpty(baseCurr)) o["equiv_fare_currency"] = baseCurr;
                    o["exchange_rate"] = 1.0;
                }

                string issueDate = Str(t["issue_date"]);
                if (!string.IsNullOrEmpty(issueDate)) o["issue_date"] = issueDate;
                string status = Str(t["status"]);
                // An empty status defaults to ISSUED; SyncBookingFile later looks here for VOID or
                // RFND.
                o["status"] = string.IsNullOrEmpty(status) ? "ISSUED" : status;

                JArray taxes = t["taxes"] as JArray;
                // Taxes are deep-cloned so the filed ticket holds its own copy instead of the
                // extractor's tokens.
                if (taxes != null && taxes.Count > 0) o["taxes"] = taxes.DeepClone();

                string fareBasis = Str(t["fare_basis"]);
                string couponStatus = Str(t["coupon_status"]);
                JArray couponsForBasis = t["coupons"] as JArray;
                // The first coupon fills fare_basis only when the ticket has none, but a non-empty
                // coupon status always replaces the ticket-level coupon_status.
                if (couponsForBasis != null && couponsForBasis.Count > 0)
                {
                    JObject firstC = couponsForBasis[0] as JObject;
                    if (firstC != null)
                    {
                        if (string.IsNullOrEmpty(fareBasis)) fareBasis = Str(firstC["fare_basis"]);
                        string cs = Str(firstC["status"]);
                        if (!string.IsNullOrEmpty(cs)) couponStatus = cs;
                    }
                }
                if (!string.IsNullOrEmpty(fareBasis)) o["fare_basis"] = fareBasis;
                if (!string.IsNullOrEmpty(couponStatus)) o["coupon_status"] = couponStatus;

                string fareType = Str(t["fare_type"]);
                if (!string.IsNullOrEmpty(fareType)) o["fare_type"] = fareType;
                // Copied only when it is a real JSON boolean; a string such as "true" is ignored.
                if (t["is_net_fare"] != null && t["is_net_fare"].Type == JTokenType.Boolean)
                    o["is_net_fare"] = (bool)t["is_net_fare"];
                double netTotal = D(t["net_fare_amount"]);
                if (netTotal > 0)
                {
                    o["net_fare_amount"] = netTotal;
                    string netCurr = Str(t["net_fare_currency"]);
                    if (!string.IsNullOrEmpty(netCurr)) o["net_fare_currency"] = netCurr;
                }

                string exchangedFrom = Str(t["exchanged_from_ticket_number"]);
                // Exchange fields are filed only for a reissued ticket, and each amount only when
                // positive, so a zero residual is omitted rather than sent as 0.
                if (!string.IsNullOrEmpty(exchangedFrom))
                {
                    o["exchanged_from_ticket_number"] = exchangedFrom;
                    double addl     = D(t["additional_collection_amount"]);
                    double residual = D(t["residual_amount"]);
                    double origFare = D(t["original_fare_amount"]);
                    double origTax  = D(t["original_tax_amount"]);
                    double origTotal = D(t["original_total_amount"]);
                    string origCurr = Str(t["original_currency"]);
                    if (addl > 0)        o["additional_collection_amount"] = addl;
                    if (residual > 0)    o["residual_amount"]              = residual;
                    if (origFare > 0)    o["original_fare_amount"]         = origFare;
                    if (origTax > 0)     o["original_tax_amount"]          = origTax;
                    if (origTotal > 0)   o["original_total_amount"]        = origTotal;
                    if (!string.IsNullOrEmpty(origCurr)) o["original_currency"] = origCurr;
                }

                outTkts.Add(o);
            }
            return outTkts;
        }

        /// <summary>
        /// Builds LAST/FIRST TITLE with each part trimmed; a missing first name also drops the
        /// slash, e.g. last "DOE" with title "MR" gives "DOE MR".
        /// </summary>
        internal static string ComposePassengerName(string last, string first, string title)
        {
            string name = (last ?? "").Trim();
            if (!string.IsNullOrEmpty(first)) name += "/" + first.Trim();
            if (!string.IsNullOrEmpty(title)) name += " " + title.Trim();
            return name;
        }

        /// <summary>
        /// Matching is case-insensitive; empty becomes ADT, and an unknown name keeps its first
        /// three characters upper-cased, e.g. "Senior" gives "SEN".
        /// </summary>
        internal static string MapPtc(string enumName)
        {
            if (string.IsNullOrEmpty(enumName)) return "ADT";
            switch (enumName.Trim().ToUpperInvariant())
            {
                case "ADULT":             return "ADT";
                case "CHILD":             return "CHD";
                case "INFANT":
                case "INFANTWITHOUTSEAT":
                case "INFANTONLAP":
                case "INFANTINARMS":      return "INF";
            }
            return enumName.Length >= 3 ? enumName.Substring(0, 3).ToUpperInvariant() : enumName.ToUpperInvariant();
        }

        /// <summary>
        /// Returns 0 for missing codes, no desktop factory or a failed lookup, which MapTickets
        /// treats as no rate; equal codes return 1 without a lookup.
        /// </summary>
        private static double GetExchangeRate(string fromCode, string toCode)
        {
            if (string.IsNullOrEmpty(fromCode) || string.IsNullOrEmpty(toCode)) return 0;
            if (string.Equals(fromCode, toCode, StringComparison.OrdinalIgnoreCase)) return 1.0;
            try
            {
                var factory = Helper.GetDesktopFactory();
                if (factory == null) return 0;
                return factory.GetCurrencyExchangeRate(new Currency(fromCode), new Currency(toCode));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warn("BookingSyncService.GetExchangeRate", $"rate {fromCode}->{toCode} failed", new { error = ex.Message });
                return 0;
            }
        }

        /// <summary>
        /// The direct cast handles numeric tokens and numeric strings; on failure the text is
        /// retried with double.TryParse in the current culture, and 0 is returned when that fails
        /// too.
        /// </summary>
        private static double D(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return 0;
            try { return (double)t; }
            catch { double v; return double.TryParse(t.ToString(), out v) ? v : 0; }
        }

        /// <summary>
        /// Returns status NO_LIVE_PNR, an error message, status NO_SEGMENTS with the locator, or
        /// the server's data object marked SYNCED; bookingId is passed through to SyncPnr as given.
        /// </summary>
        public JObject SyncBookingFile(BookingFile bf, int? bookingId)
        {
            if (bf == null || bf.IsEmpty) return new JObject { ["status"] = "NO_LIVE_PNR" };
            // Auth is checked before the payload is built, so a missing key stops the call before
            // any extraction.
            if (!EnsureAuth()) return new JObject { ["error"] = "Not signed in to Lorrefen — enter the org API key and retry." };

            JObject body = BuildPnrSyncPayload(bf);
            JArray segs = (body["segments"] as JArray);
            if (segs == null || segs.Count == 0)
            {
                // Zero AIR segments is normal for a terminal-status state — e.g. a
                // fully-refunded/voided PNR whose itinerary is gone but whose tickets
                // are still VOID/RFND. Sync only when there are terminal-status
                // tickets; otherwise nothing to file.
                bool hasTerminal = false;
                JArray tickets = body["tickets"] as JArray;
                if (tickets != null)
                    foreach (JToken tkn in tickets)
                    {
                        JObject tj = tkn as JObject;
                        string st = tj != null ? Str(tj["status"]) : "";
                        // Only exact upper-case VOID or RFND counts; MapTickets copies the
                        // extracted status as given and only replaces an empty one with ISSUED.
                        if (st == "VOID" || st == "RFND") { hasTerminal = true; break; }
                    }
                if (!hasTerminal)
                    return new JObject { ["status"] = "NO_SEGMENTS", ["record_locator"] = body["record_locator"] };
                DiagnosticLog.Info("BookingSyncService.Sync", new { note = "terminal-status sync (zero segments, VOID/RFND tickets present)", locator = (string)body["record_locator"] });
            }

            JObject resp = new SalesApiClient().SyncPnr(body, bookingId);
            JToken data = resp != null ? resp["data"] : null;
            // A response without data counts as a failure; ExtractError picks the most specific
            // message it can find.
            if (data == null)
            {
                string msg = ExtractError(resp);
                DiagnosticLog.Warn("BookingSyncService.Sync", "pnr-sync failed: " + msg, null);
                return new JObject { ["error"] = msg };
            }
            // The clone keeps the returned object independent of the response; SYNCED replaces any
            // status the server sent.
            JObject synced = (JObject)data.DeepClone();
            synced["status"] = "SYNCED";
            // When the server omits the locator or sends null, the payload's locator is used so
            // callers can still show it.
            if (synced["record_locator"] == null || synced["record_locator"].Type == JTokenType.Null)
                synced["record_locator"] = body["record_locator"];
            return synced;
        }

        /// <summary>
        /// Text is the user-facing message, Locator comes from the sync result, and OpenSpa asks
        /// for the Frontdesk window to be opened.
        /// </summary>
        public class ReVerifyOutcome { public bool OpenSpa; public string Text = ""; public string Locator = ""; }

        /// <summary>
        /// Syncs whatever booking file Helper currently returns, with no booking id.
        /// </summary>
        public ReVerifyOutcome ReVerifyCurrent()
        {
            var outcome = new ReVerifyOutcome();
            BookingFile bf = Helper.GetBookingFile();
            if (bf == null || bf.IsEmpty)
            {
                outcome.Text = "Lorrefen Frontdesk: open or retrieve the booking's PNR (e.g. *LOCATOR), then run #FDSYNC."; return outcome;
            }
            JObject r = SyncBookingFile(bf, null);
            outcome.Text = FormatReVerifyText(r);
            outcome.Locator = r["record_locator"] != null ? r["record_locator"].ToString() : "";
            // If the synced result shows the sale still lacks a client or a fee,
            // ask for the Frontdesk window to be opened to complete it.
            if (r["status"] != null && r["status"].ToString() == "SYNCED")
            {
                // needs_client and has_fees count only as real JSON booleans; a missing has_fees
                // does not trigger the prompt, only an explicit false does.
                bool needsClient = r["needs_client"] != null && r["needs_client"].Type == JTokenType.Boolean && r["needs_client"].Value<bool>();
                bool noFee = r["has_fees"] != null && r["has_fees"].Type == JTokenType.Boolean && !r["has_fees"].Value<bool>();
                // The prompt also requires a non-empty locator.
                if ((needsClient || noFee) && !string.IsNullOrEmpty(outcome.Locator))
                {
                    outcome.OpenSpa = true;
                    outcome.Text += " Complete the sale in the Frontdesk window.";
                }
            }
            return outcome;
        }

        /// <summary>
        /// Text-only form of ReVerifyCurrent; the window flag and locator are dropped.
        /// </summary>
        public string ReVerifyCurrentBookingText() { return ReVerifyCurrent().Text; }

        /// <summary>
        /// An error key takes precedence over status; for a synced result a missing reverify_status
        /// shows as OK and a missing segments_updated as "?".
        /// </summary>
        private static string FormatReVerifyText(JObject r)
        {
            if (r["error"] != null) return "Lorrefen Frontdesk: re-verify failed — " + r["error"];
            string st = r["status"] != null ? r["status"].ToString() : "";
            if (st == "NO_LIVE_PNR") return "Lorrefen Frontdesk: no live PNR to re-verify.";
            if (st == "NO_SEGMENTS") return "Lorrefen Frontdesk: no air segments found to re-verify.";
            string locator = r["record_locator"] != null ? r["record_locator"].ToString() : "";
            string outcome = r["reverify_status"] != null ? r["reverify_status"].ToString() : "OK";
            string filed   = r["segments_updated"] != null ? r["segments_updated"].ToString() : "?";
            return "Lorrefen Frontdesk: " + locator + " re-verified — " + outcome + " (" + filed + " segments synced).";
        }

        // ===================================================================
        // Payload helpers + auth
        // ===================================================================
        private static bool EnsureAuth()
        {
            // The active PCC is set before the key check and login, and login runs only when not
            // already authenticated; any false step stops the sync.
            PluginAuth auth = PluginAuth.Instance;
            var utils = new Utils(); utils.GetAgencyInformation();
            auth.SetActivePcc(utils.AgencyPCC);
            if (!auth.EnsureApiKey()) return false;
            if (!auth.IsAuthenticated && !auth.Login(utils.AgencyPCC, utils.AgentId)) return false;
            return true;
        }

        // Reflection read of a Travelport.TravelData.BookingFile property as a
        // trimmed string. bf is typed as object so the class builds against
        // either TravelData library.
        internal static string BfString(object bf, string prop)
        {
            if (bf == null) return string.Empty;
            try
            {
                var pi = bf.GetType().GetProperty(prop);
                if (pi == null) return string.Empty;
                object v = pi.GetValue(bf, null);
                // Null values and read failures both come back empty, so callers cannot tell a
                // missing property from an empty one.
                return v == null ? string.Empty : v.ToString().Trim();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Strips the PCC only when the trimmed sign is exactly two characters longer than the PCC,
        /// starts with it and is not all digits; e.g. PCC "AB12" and sign "AB12XY" give "XY", while
        /// "AB12XYZ" comes back unchanged and untrimmed.
        /// </summary>
        internal static string StripPccPrefix(string sign, string pcc)
        {
            if (string.IsNullOrEmpty(sign) || string.IsNullOrEmpty(pcc)) return sign;
            string s = sign.Trim();
            string p = pcc.Trim();
            if (p.Length == 0) return sign;
            // An all-digit sign is kept whole even if it starts with a digit-only PCC.
            if (IsAllDigits(s)) return sign;
            if (s.Length != p.Length + 2) return sign;
            if (!s.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return sign;
            return s.Substring(p.Length).Trim();
        }

        /// <summary>
        /// Only ASCII 0 to 9 count; null or empty is false.
        /// </summary>
        internal static bool IsAllDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) { if (c < '0' || c > '9') return false; }
            return true;
        }

        // CreationDate — DateTime formatted yyyy-MM-dd; minValue treated as absent.
        private static string BfDateString(object bf, string prop)
        {
            if (bf == null) return string.Empty;
            try
            {
                var pi = bf.GetType().GetProperty(prop);
                if (pi == null) return string.Empty;
                object v = pi.GetValue(bf, null);
                if (v == null) return string.Empty;
                if (v is DateTime)
                {
                    DateTime d = (DateTime)v;
                    // Years before 1900 are treated as unset just like MinValue; values that are
                    // not DateTime are passed through as trimmed text.
                    if (d == DateTime.MinValue || d.Year < 1900) return string.Empty;
                    return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                return v.ToString().Trim();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Cuts to the first max characters, e.g. a 15-character value with max 12 keeps 12; empty
        /// values leave the key unset rather than writing an empty string.
        /// </summary>
        private static void PutBounded(JObject body, string key, string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return;
            body[key] = value.Length <= max ? value : value.Substring(0, max);
        }

        /// <summary>
        /// A location may be an object with a code property or a plain value; an object without
        /// code gives an empty string.
        /// </summary>
        private static string CodeOf(JToken loc)
        {
            if (loc == null) return "";
            JObject o = loc as JObject;
            return o != null ? (o["code"] == null ? "" : o["code"].ToString()) : loc.ToString();
        }

        /// <summary>
        /// Missing tokens and JSON null both become empty strings, so callers only need
        /// IsNullOrEmpty checks.
        /// </summary>
        private static string Str(JToken t)
        {
            return (t != null && t.Type != JTokenType.Null) ? t.ToString() : "";
        }

        /// <summary>
        /// Prefers error.message, then the raw error token, then the response status, e.g. a status
        /// of 500 gives "Request failed (HTTP 500)."
        /// </summary>
        private static string ExtractError(JObject resp)
        {
            if (resp == null) return "No response from server.";
            JToken err = resp["error"];
            if (err != null && err.Type == JTokenType.Object && err["message"] != null) return err["message"].ToString();
            if (err != null) return err.ToString();
            return resp["status"] == null ? "Request failed." : ("Request failed (HTTP " + resp["status"] + ").");
        }
    }
}
