/*
 * Adds tickets missing from a JSON ticket array and fills in their fare, tax, endorsement,
 * net-fare and status fields. Both append passes first collect the digit-only numbers of tickets
 * already in the array, so that no ticket is added twice. One pass runs only for divided bookings
 * and works from per-segment ticket numbers. The other scans every retrieved ticket section for
 * tickets whose coupons are all VOID or RFND, or that were exchanged. Fare fields are reset to
 * defaults before any source is read, so later checks can tell whether an XML fare fallback is
 * needed, and failures are recorded as warnings instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Travelport.TravelData.ServiceFees;
using Travelport.TravelData.Services;
using Travelport.TravelData.BagAllowances;
using Filters = Travelport.TravelData.Filters;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Lorrefen.TravMis.DataLayer
{
    internal partial class PnrExtractor
    {
        private void AppendTkneTickets(JArray tickets, ReadOnlyCollection<Person> passengers, GalileoDesktopFactory factory)
        {
            try
            {
                if (!IsDividedBooking())
                    return;
                // Keys are digits only, so "125-1234567890" and "1251234567890" count as the same
                // ticket.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (JToken t in tickets)
                {
                    var o = t as JObject;
                    if (o == null)
                        continue;
                    string n = NormaliseTicketNumber((string)o["ticket_number"]);
                    if (!string.IsNullOrEmpty(n))
                        seen.Add(n);
                }
                foreach (var person in passengers)
                {
                    if (!IsRealPassenger(person))
                        continue;
                    var pending = new List<string>();
                    // Ordering by segment key keeps the pending list in segment order, and the
                    // Contains check drops a ticket that covers several segments after its first
                    // one.
                    foreach (var kv in BuildSegmentToTicketMap(person.PassengerNumber).OrderBy(kv => kv.Key))
                    {
                        string tn = kv.Value.TicketNumber;
                        if (!string.IsNullOrEmpty(tn) && !pending.Contains(tn))
                            pending.Add(tn);
                    }
                    if (pending.Count == 0)
                        continue;
                    var unseen = pending.Where(n => !seen.Contains(NormaliseTicketNumber(n))).ToList();
                    if (unseen.Count == 0)
                        continue;
                    // Fetched once per passenger and reused for each unseen ticket. A null
                    // document leaves section null, which leads to the warning path.
                    XmlDocument doc = GetTicketInfoXml(factory, person.PassengerNumber);
                    foreach (string ticketNumber in unseen)
                    {
                        string tk = NormaliseTicketNumber(ticketNumber);
                        List<XmlNode> section = doc != null ? FindSectionByFullTicketNumber(doc, tk) : null;
                        if (section == null)
                        {
                            AddWarning("ticketTkneOnly",
                                "TKNE names ticket " + ticketNumber + " for pax " + person.PassengerNumber +
                                " but no ticket section could be retrieved — not synthesised (divided PNR whose ETR is unreachable, or a stale TKNE).",
                                new { pax = person.PassengerNumber, ticket = ticketNumber, reason = "noSection" });
                            continue;
                        }
                        // The seen set is shared by all passengers, so a ticket named for a later
                        // passenger as well is built only once.
                        seen.Add(tk);
                        XmlNode header = section[0];
                        var jt = new JObject();
                        jt["ticket_number"] = ticketNumber;
                        jt["passenger_number"] = person.PassengerNumber;
                        // Takes the first three characters as the carrier code, e.g.
                        // "125-1234567890" gives "125".
                        jt["airline_code"] = ticketNumber.Length >= 3 ? ticketNumber.Substring(0, 3) : "";
                        string idt = SelectInner(header, "VndIssueDt");
                        // An eight-character value is split 4-2-2 into a dashed date. Any other
                        // length gives an empty string.
                        jt["issue_date"] = idt.Length == 8 ? (idt.Substring(0, 4) + "-" + idt.Substring(4, 2) + "-" + idt.Substring(6, 2)) : "";
                        // Stores the enum member name of the payment type, or an empty string when
                        // there is no payment or no named member.
                        jt["form_of_payment"] = bookingFile.FormOfPayment != null ? (Enum.GetName(typeof(TypeOfPayment), bookingFile.FormOfPayment.TypeOfPayment) ?? "") : "";
                        // With a null fare source this call only writes default values, so the
                        // check below always finds no fare and the XML fallback runs.
                        PopulateTicketFareInfo(jt, ticketNumber, person.PassengerNumber, null);
                        if (TicketNeedsXmlFareFallback(jt))
                            PopulateTicketFareFromXml(jt, ticketNumber, person.PassengerNumber, factory);
                        PopulateExchangeInfo(jt, ticketNumber, person.PassengerNumber, factory);
                        // Overwrites status only when every coupon in the matching section is VOID
                        // or RFND.
                        StampTerminalStatus(jt, ticketNumber, person.PassengerNumber, factory);
                        jt["coupons"] = ExtractCoupons(ticketNumber, person.PassengerNumber, null, factory);
                        PopulateConjunctionDisplay(jt, ticketNumber, person.PassengerNumber, factory);
                        // A warning is recorded on success too, with reason "recovered", so
                        // recovered tickets can be told apart from tickets taken from the main
                        // record.
                        AddWarning("ticketTkneOnly",
                            "Ticket " + ticketNumber + " for pax " + person.PassengerNumber + " synthesised from TKNE + retrieved section (divided PNR).",
                            new { pax = person.PassengerNumber, ticket = ticketNumber, reason = "recovered" });
                        tickets.Add(jt);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole pass, but tickets already added stay in the array.
                AddWarning("ticketTkneOnly", "AppendTkneTickets failed: " + ex.Message, null, ex);
            }
        }
        /// <summary>
        /// Runs for every booking. Each retrieved ticket section that is void, refunded or
        /// exchanged and not yet in the array becomes a new entry, with status set from its
        /// coupons.
        /// </summary>
        private void AppendTerminalStatusTickets(JArray tickets, ReadOnlyCollection<Person> passengers, GalileoDesktopFactory factory)
        {
            try
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (JToken t in tickets)
                {
                    var o = t as JObject;
                    if (o == null)
                        continue;
                    string n = NormaliseTicketNumber((string)o["ticket_number"]);
                    if (!string.IsNullOrEmpty(n))
                        seen.Add(n);
                }
                foreach (var person in passengers)
                {
                    if (!IsRealPassenger(person))
                        continue;
                    XmlDocument doc = GetTicketInfoXml(factory, person.PassengerNumber);
                    if (doc == null)
                        continue;
                    // Collected before the section loop because a section is known to be exchanged
                    // only from an ExchangeTicket node in another section.
                    HashSet<string> exchangedAway = CollectExchangedOriginals(doc);
                    foreach (List<XmlNode> section in GroupTicketSections(doc))
                    {
                        // VOID or RFND is tried first; EXCH is the fallback.
                        string status = SectionTerminalStatus(section);
                        if (status == null)
                            status = ExchangedOriginalStatus(section, exchangedAway);
                        if (status == null)
                            continue;
                        XmlNode header = section[0];
                        string airV = SelectInner(header, "AirV");
                        string firstTk = SelectInner(header, "FirstTkNum");
                        if (string.IsNullOrEmpty(firstTk))
                            continue;
                        string tickNorm = NormaliseTicketNumber(airV + firstTk);
                        // Both forms are checked, with and without the digits of AirV, because
                        // existing entries may have been stored either way. Only the longer form
                        // is added below.
                        if (seen.Contains(tickNorm)
                            || seen.Contains(NormaliseTicketNumber(firstTk)))
                            continue;
                        seen.Add(tickNorm);
                        string ticketNumber = airV + "-" + firstTk;
                        var jt = new JObject();
                        jt["ticket_number"] = ticketNumber;
                        jt["passenger_number"] = person.PassengerNumber;
                        jt["airline_code"] = airV;
                        jt["status"] = status;
                        jt["coupon_status"] = status;
                        string issueDt = SelectInner(header, "VndIssueDt");
                        // Unlike the other pass, issue_date is left absent rather than empty when
                        // the value is not eight characters long.
                        if (issueDt.Length == 8)
                            jt["issue_date"] = issueDt.Substring(0, 4) + "-" + issueDt.Substring(4, 2) + "-" + issueDt.Substring(6, 2);
                        PopulateTicketFareInfo(jt, ticketNumber, person.PassengerNumber, null);
                        // Runs without the fallback check, because the call before it with a null
                        // fare source only writes defaults. Coupons and conjunction data are not
                        // gathered in this pass.
                        PopulateTicketFareFromXml(jt, ticketNumber, person.PassengerNumber, factory);
                        PopulateExchangeInfo(jt, ticketNumber, person.PassengerNumber, factory);
                        tickets.Add(jt);
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning("terminalStatus", "AppendTerminalStatusTickets failed: " + ex.Message, null, ex);
            }
        }
        /// <summary>
        /// Returns the status shared by every AirSegInfo node that has a non-empty CouponStatus,
        /// but only when that status is VOID or RFND. For example, VOID,VOID gives "VOID",
        /// VOID,OPEN gives null, and a section with no statuses gives null.
        /// </summary>
        private static string SectionTerminalStatus(List<XmlNode> section)
        {
            if (section == null)
                return null;
            string common = null;
            int count = 0;
            foreach (XmlNode node in section)
            {
                if (node == null || !"AirSegInfo".Equals(node.LocalName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Trimming and upper-casing make " void" match "VOID".
                string couponStatus = SelectInner(node, "CouponStatus").Trim().ToUpperInvariant();
                if (couponStatus.Length == 0)
                    continue;
                count++;
                if (common == null)
                    common = couponStatus;
                else if (!common.Equals(couponStatus, StringComparison.Ordinal))
                    return null;
            }
            if (count == 0)
                return null;
            if (common != "VOID" && common != "RFND")
                return null;
            return common;
        }
        /// <summary>
        /// Builds the set of digit-only original ticket numbers named by ExchangeTicket nodes
        /// across all sections of the document. A null document gives an empty set.
        /// </summary>
        private static HashSet<string> CollectExchangedOriginals(XmlDocument doc)
        {
            var originals = new HashSet<string>(StringComparer.Ordinal);
            if (doc == null)
                return originals;
            foreach (List<XmlNode> section in GroupTicketSections(doc))
            {
                XmlNode exchange = FindSiblingInSection(section, "ExchangeTicket");
                if (exchange == null)
                    continue;
                string original = NormaliseTicketNumber(SelectInner(exchange, "OriginalTkNum"));
                if (!string.IsNullOrEmpty(original))
                    originals.Add(original);
            }
            return originals;
        }
        /// <summary>
        /// Returns "EXCH" when this section's ticket appears among the exchanged originals, or when
        /// every non-empty coupon status in the section is EXCH. Otherwise it returns null.
        /// </summary>
        private static string ExchangedOriginalStatus(List<XmlNode> section, HashSet<string> exchangedAway)
        {
            if (section == null || section.Count == 0)
                return null;
            XmlNode header = section[0];
            // Compared on digits only, the same form used when the originals were collected.
            string tickNorm = NormaliseTicketNumber(SelectInner(header, "AirV") + SelectInner(header, "FirstTkNum"));
            if (!string.IsNullOrEmpty(tickNorm) && exchangedAway != null && exchangedAway.Contains(tickNorm))
                return "EXCH";
            string common = null;
            int count = 0;
            foreach (XmlNode node in section)
            {
                if (node == null || !"AirSegInfo".Equals(node.LocalName, StringComparison.OrdinalIgnoreCase))
                    continue;
                string couponStatus = SelectInner(node, "CouponStatus").Trim().ToUpperInvariant();
                if (couponStatus.Length == 0)
                    continue;
                count++;
                if (common == null)
                    common = couponStatus;
                else if (!common.Equals(couponStatus, StringComparison.Ordinal))
                    return null;
            }
            // Any mix of statuses returns null earlier, so reaching here with EXCH means every
            // coupon agreed.
            if (count <= 0 || common != "EXCH")
                return null;
            return "EXCH";
        }
        /// <summary>
        /// Sets status and coupon_status on an existing ticket when its matching section is all
        /// VOID or all RFND. EXCH is not detected here, and errors become a warning for that
        /// ticket.
        /// </summary>
        private void StampTerminalStatus(JObject ticket, string ticketNumber, int passengerNumber, GalileoDesktopFactory factory)
        {
            if (factory == null)
                return;
            try
            {
                XmlDocument doc = GetTicketInfoXml(factory, passengerNumber);
                if (doc == null)
                    return;
                string status = SectionTerminalStatus(FindMatchingTicketSection(doc, TicketNumericPart(ticketNumber)));
                if (status != null)
                {
                    ticket["status"] = status;
                    ticket["coupon_status"] = status;
                }
            }
            catch (Exception ex)
            {
                AddWarning("terminalStatus",
                    "StampTerminalStatus failed for pax " + passengerNumber + " ticket " + ticketNumber + ": " + ex.Message,
                    new { pax = passengerNumber, ticket = ticketNumber }, ex);
            }
        }
        /// <summary>
        /// Reads a public property by name at runtime. A null object, a property that does not
        /// exist or a getter that throws all yield null.
        /// </summary>
        private static object ReflectGet(object obj, string propName)
        {
            if (obj == null)
                return null;
            try
            {
                PropertyInfo pi = obj.GetType().GetProperty(propName);
                return pi != null ? pi.GetValue(obj, null) : null;
            }
            catch { return null; }
        }
        private static string ReflectStr(object obj, string propName)
        {
            object v = ReflectGet(obj, propName);
            return v == null ? null : v.ToString();
        }
        private static bool ReflectBool(object obj, string propName)
        {
            // Only a value whose text parses as true returns true. Null, "False" or any other text
            // returns false.
            bool b;
            return bool.TryParse(ReflectStr(obj, propName), out b) && b;
        }
        /// <summary>
        /// Writes default values for every fare field first, so callers always see the same keys.
        /// It then fills them from the filed-fare quote matched to this ticket and passenger, if
        /// one is found.
        /// </summary>
        private void PopulateTicketFareInfo(JObject ticket, string ticketNumber, int passengerNumber, BookingFile bfWithFares)
        {
            ticket["base_fare"] = 0;
            ticket["base_currency"] = "";
            ticket["equiv_fare"] = null;
            ticket["equiv_currency"] = null;
            ticket["tax_total"] = 0;
            ticket["total_amount"] = 0;
            ticket["taxes"] = new JArray();
            ticket["fare_construction"] = "";
            ticket["endorsement"] = "";
            ticket["fare_basis"] = "";
            ticket["ob_fees"] = new JArray();
            if (bfWithFares == null || bfWithFares.FiledFares == null)
                return;
            AirFiledFareQuote quote = FindFiledFareForTicket(ticketNumber, passengerNumber, bfWithFares);
            if (quote == null)
                return;
            AirFiledFare fare = null;
            if (quote.Fares != null && quote.Fares.Count > 0)
            {
                // Prefers the fare that lists this passenger and otherwise falls back to the
                // quote's first fare.
                fare = quote.Fares.FirstOrDefault((AirFiledFare f) =>
                {
                    return f.Passengers != null && f.Passengers.Any((Person p) => p.PassengerNumber == passengerNumber);
                });
                if (fare == null)
                    fare = quote.Fares[0];
            }
            if (fare == null)
                return;
            ticket["base_fare"] = fare.BaseAmount;
            ticket["base_currency"] = fare.BaseAmountCurrency ?? "";
            ticket["equiv_fare"] = fare.EquivalentAmount;
            ticket["equiv_currency"] = fare.EquivalentAmountCurrency;
            ticket["tax_total"] = fare.TaxAmount;
            // When TotalAmount is not positive, the total is rebuilt from its parts, e.g. base 100
            // plus tax 25 gives 125.
            ticket["total_amount"] = fare.TotalAmount > 0 ? fare.TotalAmount : (fare.BaseAmount + fare.TaxAmount);
            ticket["fare_construction"] = fare.FareConstruction ?? "";
            string endorsement = "";
            if (fare.FareNotes != null && fare.FareNotes.Count > 0)
            {
                // Non-empty fare notes are joined, e.g. "A","","B" becomes "A / B". If nothing
                // remains, the quote's first endorsement line is used.
                endorsement = string.Join(" / ", fare.FareNotes.Where((string s) =>
                {
                    return !string.IsNullOrEmpty(s);
                }));
            }
            if (string.IsNullOrEmpty(endorsement))
                endorsement = quote.EndorsementLine1 ?? "";
            ticket["endorsement"] = endorsement;
            var taxArr = new JArray();
            if (fare.Taxes != null)
            {
                foreach (AirTax tax in fare.Taxes)
                {
                    taxArr.Add(new JObject
                    {
                        ["code"] = tax.Code ?? "",
                        ["amount"] = tax.Amount
                    });
                }
            }
            // The raw tax list is passed to ExpandXtTaxes with the fare construction, and its
            // result is what gets stored.
            ticket["taxes"] = ExpandXtTaxes(taxArr, fare.FareConstruction, passengerNumber, ticketNumber);
            if (fare.SegmentInformation != null && fare.SegmentInformation.Count > 0)
                ticket["fare_basis"] = fare.SegmentInformation[0].FareBasis ?? "";
            PopulateNetFareInfo(ticket, fare);
        }
        private static void PopulateNetFareInfo(JObject ticket, AirFiledFare fare)
        {
            bool isNet = ReflectBool(fare, "IsNetFare");
            bool isAirlinePrivate = ReflectBool(fare, "IsAirlinePrivateFare");
            bool isAgencyPrivate = ReflectBool(fare, "IsAgencyPrivateFare");
            // Airline-private takes precedence over agency-private, which takes precedence over
            // plain net. A fare with no flags set is PUBLISHED.
            ticket["fare_type"] = isAirlinePrivate ? "NET_AIRLINE" : (isAgencyPrivate ? "NET_AGENCY" : (isNet ? "NET" : "PUBLISHED"));
            ticket["is_net_fare"] = isNet || isAirlinePrivate || isAgencyPrivate;
            string netFareAmount = ReflectStr(fare, "NetFareAmount");
            double netFareAmountValue;
            // The net amount is written only when it parses under the current culture and is
            // positive, so a zero amount leaves the key absent.
            if (!string.IsNullOrEmpty(netFareAmount) && double.TryParse(netFareAmount, out netFareAmountValue) && netFareAmountValue > 0)
                ticket["net_fare_amount"] = netFareAmountValue;
            string netFareCurrency = ReflectStr(fare, "NetFareCurrency");
            if (!string.IsNullOrEmpty(netFareCurrency))
                ticket["net_fare_currency"] = netFareCurrency;
        }
        /// <summary>
        /// Searches quotes that include this passenger. It prefers a ticketed quote whose ticket
        /// number matches, then any quote whose number matches, then the passenger's only quote. If
        /// there are several unmatched quotes, it returns null.
        /// </summary>
        private AirFiledFareQuote FindFiledFareForTicket(string ticketNumber, int passengerNumber, BookingFile bfWithFares)
        {
            if (bfWithFares == null || bfWithFares.FiledFares == null)
                return null;
            string ticketNorm = NormaliseTicketNumber(ticketNumber);
            AirFiledFareQuote ticketedMatch = null;
            AirFiledFareQuote anyMatch = null;
            var paxOnlyMatches = new List<AirFiledFareQuote>();
            foreach (AirFiledFareQuote q in bfWithFares.FiledFares)
            {
                if (q.AdditionalPassengerInformation == null)
                    continue;
                AirFiledFarePassenger apiFarPax = q.AdditionalPassengerInformation
                    .FirstOrDefault((AirFiledFarePassenger pi) =>
                        pi.Passenger != null && pi.Passenger.PassengerNumber == passengerNumber);
                if (apiFarPax == null)
                    continue;
                paxOnlyMatches.Add(q);
                string ftNorm = NormaliseTicketNumber(apiFarPax.TicketNumber);
                // This is a substring match on digits, so a filed number of "1234567890" matches
                // ticket "1251234567890".
                if (!string.IsNullOrEmpty(ftNorm) && !string.IsNullOrEmpty(ticketNorm) && ticketNorm.Contains(ftNorm))
                {
                    if (apiFarPax.HasBeenTicketed && ticketedMatch == null)
                        ticketedMatch = q;
                    if (anyMatch == null)
                        anyMatch = q;
                }
            }
            if (ticketedMatch != null)
                return ticketedMatch;
            if (anyMatch != null)
                return anyMatch;
            if (paxOnlyMatches.Count == 1)
                return paxOnlyMatches[0];
            return null;
        }
        /// <summary>
        /// Keeps only digit characters, e.g. "125-1234567890" becomes "1251234567890". Null or
        /// empty input gives an empty string.
        /// </summary>
        private static string NormaliseTicketNumber(string ticketNumber)
        {
            if (string.IsNullOrEmpty(ticketNumber)) return "";
            var sb = new StringBuilder(ticketNumber.Length);
            foreach (char c in ticketNumber)
                if (char.IsDigit(c)) sb.Append(c);
            return sb.ToString();
        }
        /// <summary>
        /// Fare data counts as present when the base fare is positive or a base currency was
        /// written. A zero fare with a currency still counts.
        /// </summary>
        private bool TicketHasFareFromFiledFare(JObject ticket)
        {
            double base_fare = (ticket["base_fare"] != null) ? (double)ticket["base_fare"] : 0.0;
            string base_currency = (ticket["base_currency"] != null) ? (string)ticket["base_currency"] : "";
            return base_fare > 0.0 || !string.IsNullOrEmpty(base_currency);
        }
        private bool TicketHasTaxesFromFiledFare(JObject ticket)
        {
            double tax_total = (ticket["tax_total"] != null) ? (double)ticket["tax_total"] : 0.0;
            JArray taxes = ticket["taxes"] as JArray;
            return tax_total > 0.0 || (taxes != null && taxes.Count > 0);
        }
        /// <summary>
        /// The XML fallback is needed when either the fare or the taxes are missing, not only when
        /// both are.
        /// </summary>
        private bool TicketNeedsXmlFareFallback(JObject ticket)
        {
            return !TicketHasFareFromFiledFare(ticket) || !TicketHasTaxesFromFiledFare(ticket);
        }
    }
}
