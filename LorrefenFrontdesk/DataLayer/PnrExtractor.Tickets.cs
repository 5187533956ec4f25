using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Travelport.Smartpoint.Helpers.UI;
using Travelport.TravelData;
using Travelport.TravelData.Air;
using Travelport.TravelData.Factory;
using Travelport.TravelData.Vendors.Galileo.Mapping.Air;
using Travelport.TravelData.XmlParser;

namespace Lorrefen.Frontdesk.DataLayer
{
    internal partial class PnrExtractor
    {
        private JArray ExtractTickets()
        {
            JArray tickets = new JArray();
            ReadOnlyCollection<Person> passengers = bookingFile.Passengers;
            if (passengers == null) return tickets;

            GalileoDesktopFactory factory = UIHelper.Instance.CurrentTEControl.Connection.CommunicationFactory as GalileoDesktopFactory;
            if (factory == null) return tickets;

            // The filed fares are only populated on a booking file re-read with their numbers.
            BookingFile bfWithFares = bookingFile;
            if (bookingFile.TicketNumbersExists)
            {
                Collection<int> filedFareNumbers = new Collection<int>();
                if (bookingFile.FiledFares != null)
                {
                    foreach (AirFiledFareQuote ff in bookingFile.FiledFares)
                        filedFareNumbers.Add(ff.Number);
                }
                if (filedFareNumbers.Count > 0)
                {
                    try
                    {
                        bfWithFares = factory.RetrieveCurrentBookingFile(filedFareNumbers);
                    }
                    catch (Exception ex)
                    {
                        AddWarning("retrieveFiledFares", "Could not retrieve filed fares — ticketing info may be incomplete", null, ex);
                        bfWithFares = bookingFile;
                    }
                }

                foreach (Person pax in passengers)
                {
                    if (!IsRealPassenger(pax)) continue;

                    TicketInfo info = null;
                    try
                    {
                        info = factory.GetValidTicketInfoMods(pax, "E");
                    }
                    catch (Exception ex)
                    {
                        AddWarning("ticketInfoMods", "GetValidTicketInfoMods failed for passenger " + pax.PassengerNumber,
                            new { passengerNumber = pax.PassengerNumber }, ex);
                        continue;
                    }
                    if (info == null || info.TicketData == null) continue;

                    foreach (TicketData td in info.TicketData)
                    {
                        string ticketNumber = td.AirlineCode + "-" + td.TicketNumber;
                        JObject ticket = new JObject();
                        ticket["ticket_number"] = ticketNumber;
                        ticket["passenger_number"] = pax.PassengerNumber;
                        ticket["airline_code"] = td.AirlineCode ?? "";
                        ticket["plating_carrier"] = ReflectStr(td, "PlatingCarrier") ?? "";
                        ticket["issue_date"] = td.VendorIssueDate == DateTime.MinValue
                            ? GetTicketIssueDateFromXml(ticketNumber, pax.PassengerNumber, factory)
                            : td.VendorIssueDate.ToString("yyyy-MM-dd");
                        ticket["form_of_payment"] = bookingFile.FormOfPayment == null
                            ? ""
                            : (Enum.GetName(typeof(TypeOfPayment), bookingFile.FormOfPayment.TypeOfPayment) ?? "");

                        PopulateTicketFareInfo(ticket, ticketNumber, pax.PassengerNumber, bfWithFares);
                        if (TicketNeedsXmlFareFallback(ticket))
                        {
                            PopulateTicketFareFromXml(ticket, ticketNumber, pax.PassengerNumber, factory);
                        }
                        PopulateExchangeInfo(ticket, ticketNumber, pax.PassengerNumber, factory);
                        StampTerminalStatus(ticket, ticketNumber, pax.PassengerNumber, factory);
                        ticket["coupons"] = ExtractCoupons(ticketNumber, pax.PassengerNumber, bfWithFares, factory);
                        PopulateConjunctionDisplay(ticket, ticketNumber, pax.PassengerNumber, factory);
                        tickets.Add(ticket);
                    }
                }
            }

            AppendTkneTickets(tickets, passengers, factory);
            AppendTerminalStatusTickets(tickets, passengers, factory);
            return tickets;
        }

        /// <summary>
        /// On a divided booking, add the tickets that only the TKNE remarks name: each
        /// one not already emitted is built from its retrieved ticket section, or
        /// reported as a warning when no section can be found.
        /// </summary>
        private void AppendTkneTickets(JArray tickets, ReadOnlyCollection<Person> passengers, GalileoDesktopFactory factory)
        {
            try
            {
                if (!IsDividedBooking()) return;

                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (JToken token in tickets)
                {
                    JObject existing = token as JObject;
                    if (existing == null) continue;
                    string norm = NormaliseTicketNumber((string)existing["ticket_number"]);
                    if (!string.IsNullOrEmpty(norm)) seen.Add(norm);
                }

                foreach (Person pax in passengers)
                {
                    if (!IsRealPassenger(pax)) continue;

                    List<string> tkneTickets = new List<string>();
                    foreach (KeyValuePair<int, TkneEntry> entry in BuildSegmentToTicketMap(pax.PassengerNumber).OrderBy(kv => kv.Key))
                    {
                        string tkneNumber = entry.Value.TicketNumber;
                        if (!string.IsNullOrEmpty(tkneNumber) && !tkneTickets.Contains(tkneNumber))
                            tkneTickets.Add(tkneNumber);
                    }
                    if (tkneTickets.Count == 0) continue;

                    List<string> missing = tkneTickets.Where(n => !seen.Contains(NormaliseTicketNumber(n))).ToList();
                    if (missing.Count == 0) continue;

                    XmlDocument ticketXml = GetTicketInfoXml(factory, pax.PassengerNumber);
                    foreach (string ticketNumber in missing)
                    {
                        string norm = NormaliseTicketNumber(ticketNumber);
                        List<XmlNode> section = ticketXml != null ? FindSectionByFullTicketNumber(ticketXml, norm) : null;
                        if (section == null)
                        {
                            AddWarning("ticketTkneOnly",
                                "TKNE names ticket " + ticketNumber + " for pax " + pax.PassengerNumber +
                                " but no ticket section could be retrieved — not synthesised (divided PNR whose ETR is unreachable, or a stale TKNE).",
                                new { passengerNumber = pax.PassengerNumber, ticketNumber = ticketNumber, outcome = "noSection" }, null);
                            continue;
                        }

                        seen.Add(norm);
                        XmlNode head = section[0];
                        JObject ticket = new JObject();
                        ticket["ticket_number"] = ticketNumber;
                        ticket["passenger_number"] = pax.PassengerNumber;
                        ticket["airline_code"] = ticketNumber.Length >= 3 ? ticketNumber.Substring(0, 3) : "";
                        string issueDate = SelectInner(head, "VndIssueDt");
                        ticket["issue_date"] = issueDate.Length == 8
                            ? issueDate.Substring(0, 4) + "-" + issueDate.Substring(4, 2) + "-" + issueDate.Substring(6, 2)
                            : "";
                        ticket["form_of_payment"] = bookingFile.FormOfPayment == null
                            ? ""
                            : (Enum.GetName(typeof(TypeOfPayment), bookingFile.FormOfPayment.TypeOfPayment) ?? "");

                        PopulateTicketFareInfo(ticket, ticketNumber, pax.PassengerNumber, null);
                        if (TicketNeedsXmlFareFallback(ticket))
                        {
                            PopulateTicketFareFromXml(ticket, ticketNumber, pax.PassengerNumber, factory);
                        }
                        PopulateExchangeInfo(ticket, ticketNumber, pax.PassengerNumber, factory);
                        StampTerminalStatus(ticket, ticketNumber, pax.PassengerNumber, factory);
                        ticket["coupons"] = ExtractCoupons(ticketNumber, pax.PassengerNumber, null, factory);
                        PopulateConjunctionDisplay(ticket, ticketNumber, pax.PassengerNumber, factory);
                        AddWarning("ticketTkneOnly",
                            "Ticket " + ticketNumber + " for pax " + pax.PassengerNumber + " synthesised from TKNE + retrieved section (divided PNR).",
                            new { passengerNumber = pax.PassengerNumber, ticketNumber = ticketNumber, outcome = "recovered" }, null);
                        tickets.Add(ticket);
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning("ticketTkneOnly", "AppendTkneTickets failed: " + ex.Message, null, ex);
            }
        }

        /// <summary>
        /// Add the voided, refunded and exchanged-away tickets that the ticket-info XML
        /// still carries but that were not emitted yet.
        /// </summary>
        private void AppendTerminalStatusTickets(JArray tickets, ReadOnlyCollection<Person> passengers, GalileoDesktopFactory factory)
        {
            try
            {
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (JToken token in tickets)
                {
                    JObject existing = token as JObject;
                    if (existing == null) continue;
                    string norm = NormaliseTicketNumber((string)existing["ticket_number"]);
                    if (!string.IsNullOrEmpty(norm)) seen.Add(norm);
                }

                foreach (Person pax in passengers)
                {
                    if (!IsRealPassenger(pax)) continue;

                    XmlDocument ticketXml = GetTicketInfoXml(factory, pax.PassengerNumber);
                    if (ticketXml == null) continue;

                    HashSet<string> exchangedAway = CollectExchangedOriginals(ticketXml);
                    foreach (List<XmlNode> section in GroupTicketSections(ticketXml))
                    {
                        string status = SectionTerminalStatus(section);
                        if (status == null) status = ExchangedOriginalStatus(section, exchangedAway);
                        if (status == null) continue;

                        XmlNode head = section[0];
                        string airline = SelectInner(head, "AirV");
                        string firstTicket = SelectInner(head, "FirstTkNum");
                        if (string.IsNullOrEmpty(firstTicket)) continue;

                        string norm = NormaliseTicketNumber(airline + firstTicket);
                        if (seen.Contains(norm) || seen.Contains(NormaliseTicketNumber(firstTicket))) continue;
                        seen.Add(norm);

                        string ticketNumber = airline + "-" + firstTicket;
                        JObject ticket = new JObject();
                        ticket["ticket_number"] = ticketNumber;
                        ticket["passenger_number"] = pax.PassengerNumber;
                        ticket["airline_code"] = airline;
                        ticket["status"] = status;
                        ticket["coupon_status"] = status;
                        string issueDate = SelectInner(head, "VndIssueDt");
                        if (issueDate.Length == 8)
                        {
                            ticket["issue_date"] = issueDate.Substring(0, 4) + "-" + issueDate.Substring(4, 2) + "-" + issueDate.Substring(6, 2);
                        }
                        PopulateTicketFareInfo(ticket, ticketNumber, pax.PassengerNumber, null);
                        PopulateTicketFareFromXml(ticket, ticketNumber, pax.PassengerNumber, factory);
                        PopulateExchangeInfo(ticket, ticketNumber, pax.PassengerNumber, factory);
                        tickets.Add(ticket);
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning("terminalStatus", "AppendTerminalStatusTickets failed: " + ex.Message, null, ex);
            }
        }

        /// <summary>
        /// Returns VOID or RFND when every coupon of the section carries that same status,
        /// otherwise null.
        /// </summary>
        private static string SectionTerminalStatus(List<XmlNode> section)
        {
            if (section == null) return null;

            string status = null;
            int coupons = 0;
            foreach (XmlNode node in section)
            {
                if (node == null || !"AirSegInfo".Equals(node.LocalName, StringComparison.OrdinalIgnoreCase)) continue;
                string couponStatus = SelectInner(node, "CouponStatus").Trim().ToUpperInvariant();
                if (couponStatus.Length == 0) continue;
                coupons++;
                if (status == null) status = couponStatus;
                else if (!status.Equals(couponStatus, StringComparison.Ordinal)) return null;
            }
            if (coupons == 0) return null;
            return status == "VOID" || status == "RFND" ? status : null;
        }

        /// <summary>
        /// Collects the original ticket numbers that other sections of the document name
        /// as exchanged.
        /// </summary>
        private static HashSet<string> CollectExchangedOriginals(XmlDocument doc)
        {
            HashSet<string> originals = new HashSet<string>(StringComparer.Ordinal);
            if (doc == null) return originals;

            foreach (List<XmlNode> section in GroupTicketSections(doc))
            {
                XmlNode exchange = FindSiblingInSection(section, "ExchangeTicket");
                if (exchange == null) continue;
                string norm = NormaliseTicketNumber(SelectInner(exchange, "OriginalTkNum"));
                if (!string.IsNullOrEmpty(norm)) originals.Add(norm);
            }
            return originals;
        }

        /// <summary>
        /// Returns EXCH when the section's ticket was exchanged away by another ticket or
        /// every coupon carries EXCH, otherwise null.
        /// </summary>
        private static string ExchangedOriginalStatus(List<XmlNode> section, HashSet<string> exchangedAway)
        {
            if (section == null || section.Count == 0) return null;

            XmlNode head = section[0];
            string norm = NormaliseTicketNumber(SelectInner(head, "AirV") + SelectInner(head, "FirstTkNum"));
            if (!string.IsNullOrEmpty(norm) && exchangedAway != null && exchangedAway.Contains(norm)) return "EXCH";

            string status = null;
            int coupons = 0;
            foreach (XmlNode node in section)
            {
                if (node == null || !"AirSegInfo".Equals(node.LocalName, StringComparison.OrdinalIgnoreCase)) continue;
                string couponStatus = SelectInner(node, "CouponStatus").Trim().ToUpperInvariant();
                if (couponStatus.Length == 0) continue;
                coupons++;
                if (status == null) status = couponStatus;
                else if (!status.Equals(couponStatus, StringComparison.Ordinal)) return null;
            }
            return coupons > 0 && status == "EXCH" ? "EXCH" : null;
        }

        private void StampTerminalStatus(JObject ticket, string ticketNumber, int passengerNumber, GalileoDesktopFactory factory)
        {
            if (factory == null) return;
            try
            {
                XmlDocument ticketXml = GetTicketInfoXml(factory, passengerNumber);
                if (ticketXml == null) return;
                string status = SectionTerminalStatus(FindMatchingTicketSection(ticketXml, TicketNumericPart(ticketNumber)));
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
                    new { passengerNumber = passengerNumber, ticketNumber = ticketNumber }, ex);
            }
        }

        /// <summary>
        /// Normalise a unique-ticket number to bare digits. Galileo sometimes serves the
        /// shell (defer_id) and the ticketing ETR (cr_id) expressions differently — a
        /// space after the airline code, a slash instead of a dash, a trailing
        /// coupon/check digit, or a leading 0 — so the same physical ticket can surface
        /// under two spellings. Strip every non-digit; the caller compares the remaining
        /// base and absorbs the optional trailing check digit.
        /// </summary>
        private static string NormaliseTicketNumber(string ticketNumber)
        {
            if (string.IsNullOrEmpty(ticketNumber)) return "";
            var sb = new StringBuilder(ticketNumber.Length);
            foreach (var ch in ticketNumber)
                if (char.IsDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Read a field defensively via reflection. Used for the eTicket-overview
        /// fields the installed Travelport.TravelData build does not expose on its
        /// public typed API (TicketData.PlatingCarrier, AirFiledFare.IsNetFare,
        /// .NetFareAmount, .NetFareCurrency, .IsAirlinePrivateFare, .IsAgencyPrivateFare).
        /// If a future SDK drop renames or removes one the property is simply absent,
        /// so the call site falls back to the safe default rather than failing to
        /// compile. Returns null if the member does not exist or the read throws.
        /// </summary>
        private static object ReflectGet(object obj, string propName)
        {
            if (obj == null) return null;
            try
            {
                var pi = obj.GetType().GetProperty(propName);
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
            bool b;
            return bool.TryParse(ReflectStr(obj, propName), out b) && b;
        }

        private void PopulateTicketFareInfo(JObject ticket, string ticketNumber, int passengerNumber, BookingFile bfWithFares)
        {
            // Default placeholders — always emit so the schema stays stable even when
            // no filed fare is available (common for void/refund/already-used tickets).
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

            if (bfWithFares == null || bfWithFares.FiledFares == null) return;

            AirFiledFareQuote match = FindFiledFareForTicket(ticketNumber, passengerNumber, bfWithFares);
            if (match == null) return;

            // A filed fare can hold several AirFiledFare records. Take the one that
            // carries the passenger currently being processed, else the first.
            AirFiledFare pick = null;
            if (match.Fares != null && match.Fares.Count > 0)
            {
                pick = match.Fares.FirstOrDefault(f =>
                    f.Passengers != null && f.Passengers.Any(p => p.PassengerNumber == passengerNumber));
                if (pick == null) pick = match.Fares[0];
            }
            if (pick == null) return;

            ticket["base_fare"] = pick.BaseAmount;
            ticket["base_currency"] = pick.BaseAmountCurrency ?? "";
            ticket["equiv_fare"] = pick.EquivalentAmount;
            ticket["equiv_currency"] = pick.EquivalentAmountCurrency;
            ticket["tax_total"] = pick.TaxAmount;
            // TotalAmount on the SDK side can come back 0 — fall back to base + tax so
            // downstream consumers don't have to recompute.
            ticket["total_amount"] = pick.TotalAmount > 0 ? pick.TotalAmount : (pick.BaseAmount + pick.TaxAmount);

            ticket["fare_construction"] = pick.FareConstruction ?? "";

            // Endorsement — the non-empty fare notes joined, else the quote's first endorsement line.
            string endorsement = "";
            if (pick.FareNotes != null && pick.FareNotes.Count > 0)
            {
                endorsement = string.Join(" / ", pick.FareNotes.Where(s => !string.IsNullOrEmpty(s)));
            }
            if (string.IsNullOrEmpty(endorsement))
            {
                endorsement = match.EndorsementLine1 ?? "";
            }
            ticket["endorsement"] = endorsement;

            // Taxes — itemised per code, then expanded against the fare construction.
            JArray taxesArr = new JArray();
            if (pick.Taxes != null)
            {
                foreach (var tax in pick.Taxes)
                {
                    taxesArr.Add(new JObject
                    {
                        ["code"] = tax.Code ?? "",
                        ["amount"] = tax.Amount,
                    });
                }
            }
            ticket["taxes"] = ExpandXtTaxes(taxesArr, pick.FareConstruction, passengerNumber, ticketNumber);

            // Fare basis — pulled from the first segment-information entry.
            if (pick.SegmentInformation != null && pick.SegmentInformation.Count > 0)
            {
                ticket["fare_basis"] = pick.SegmentInformation[0].FareBasis ?? "";
            }

            // Net-fare / private NTFLO flags — defensive reflection so a renamed or
            // removed property on this SDK build gracefully stays false / empty rather
            // than breaking the build. Reads only when we already have a filed fare.
            PopulateNetFareInfo(ticket, pick);
        }

        /// <summary>
        /// Stamp the net/published/real fare flags from an AirFiledFare. Called whenever
        /// a filed fare is matched to a ticket.
        /// Order of preference when multiple flags are true: airline private > agency
        /// private > net > published. Private fares count as net fares.
        /// </summary>
        private static void PopulateNetFareInfo(JObject ticket, AirFiledFare fare)
        {
            bool isNetFare      = ReflectBool(fare, "IsNetFare");
            bool isAirlinePvt   = ReflectBool(fare, "IsAirlinePrivateFare");
            bool isAgencyPvt    = ReflectBool(fare, "IsAgencyPrivateFare");

            ticket["fare_type"] = isAirlinePvt ? "NET_AIRLINE"
                                : isAgencyPvt  ? "NET_AGENCY"
                                : isNetFare    ? "NET"
                                : "PUBLISHED";
            ticket["is_net_fare"] = isNetFare || isAirlinePvt || isAgencyPvt;

            // Net fare amount — only present on NTFLO quotes. Try explicit values if
            // the SDK exposes them; otherwise leave the keys unset so the consumer can
            // branch on the fare_type / is_net_fare flags.
            string netAmt = ReflectStr(fare, "NetFareAmount");
            double netAmtDouble;
            if (!string.IsNullOrEmpty(netAmt) && double.TryParse(netAmt, out netAmtDouble) && netAmtDouble > 0)
                ticket["net_fare_amount"] = netAmtDouble;

            string netCur = ReflectStr(fare, "NetFareCurrency");
            if (!string.IsNullOrEmpty(netCur))
                ticket["net_fare_currency"] = netCur;
        }

        /// <summary>
        /// Find the AirFiledFareQuote whose ticket number matches the given one. Every
        /// filed fare carries a per-passenger AdditionalPassengerInformation entry
        /// (AirFiledFarePassenger) that holds the TicketNumber assigned to
        /// that passenger — that is the authoritative id<->ticket link, with no
        /// fareToken parsing required. We return, in priority order, the filed fare
        /// whose entry HasBeenTicketed and whose TicketNumber is contained in our ticket; then
        /// any filed fare whose entry TicketNumber is contained in our ticket (covers the
        /// EXCH-original and not-yet-emitted statuses where HasBeenTicketed is false);
        /// then, as a last resort, the only filed fare that carries this passenger when
        /// there is exactly one, so its per-passenger base/equiv/ADDOBFEE can still be read.
        /// </summary>
        private AirFiledFareQuote FindFiledFareForTicket(string ticketNumber, int passengerNumber, BookingFile bfWithFares)
        {
            if (bfWithFares == null || bfWithFares.FiledFares == null) return null;
            string normTicket = NormaliseTicketNumber(ticketNumber);

            AirFiledFareQuote best = null;       // ticketed-match: HasBeenTicketed && contains(my ticket)
            AirFiledFareQuote linked = null;     // entry-match: any filed-fare entry names this ticket
            List<AirFiledFareQuote> containerFares = new List<AirFiledFareQuote>();
            foreach (AirFiledFareQuote ff in bfWithFares.FiledFares)
            {
                ReadOnlyCollection<AirFiledFarePassenger> info = ff.AdditionalPassengerInformation;
                if (info == null) continue;
                AirFiledFarePassenger ap = info.FirstOrDefault(pi => pi.Passenger != null && pi.Passenger.PassengerNumber == passengerNumber);
                if (ap == null) continue;

                containerFares.Add(ff);
                // Substring match tolerates the check digit (Galileo's eTicket number is
                // the base coupon number without its trailing coupon/check digit).
                string norm = NormaliseTicketNumber(ap.TicketNumber);
                bool ticketMatches = !string.IsNullOrEmpty(norm) && !string.IsNullOrEmpty(normTicket) && normTicket.Contains(norm);
                if (ticketMatches && ap.HasBeenTicketed && best == null) best = ff;
                if (ticketMatches && linked == null) linked = ff;
            }

            return best ?? linked ?? (containerFares.Count == 1 ? containerFares[0] : null);
        }

        private bool TicketHasFareFromFiledFare(JObject ticket)
        {
            var baseFareVal = ticket["base_fare"];
            var baseCurVal = ticket["base_currency"];
            double baseFare = baseFareVal != null ? (double)baseFareVal : 0;
            string baseCurrency = baseCurVal != null ? (string)baseCurVal : "";
            return baseFare > 0 || !string.IsNullOrEmpty(baseCurrency);
        }

        private bool TicketHasTaxesFromFiledFare(JObject ticket)
        {
            var val = ticket["tax_total"];
            double totalTax = val != null ? (double)val : 0;
            var taxesToken = ticket["taxes"] as JArray;
            return totalTax > 0 || (taxesToken != null && taxesToken.Count > 0);
        }

        private bool TicketNeedsXmlFareFallback(JObject ticket)
        {
            return !TicketHasFareFromFiledFare(ticket) || !TicketHasTaxesFromFiledFare(ticket);
        }
    }
}
