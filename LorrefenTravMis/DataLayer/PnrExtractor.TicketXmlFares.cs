using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorrefen.TravMis.DataLayer
{
    internal partial class PnrExtractor
    {
        private void PopulateTicketFareFromXml(JObject ticket, string ticketNumber, int passengerNumber, GalileoDesktopFactory factory)
        {
            if (factory == null) return;
            // Values already filled from the filed fare are kept; this only fills in what is missing.
            bool fareFromFiledFare = TicketHasFareFromFiledFare(ticket);
            bool taxesFromFiledFare = TicketHasTaxesFromFiledFare(ticket);
            bool totalAlreadyPresent = ticket["total_amount"] != null && (double)ticket["total_amount"] > 0;
            bool equivalentAlreadyPresent = ticket["equiv_fare"] != null && ticket["equiv_fare"].Type != JTokenType.Null
                                            && (double)ticket["equiv_fare"] > 0;
            bool totalSummedFromImageTaxes = false;
            try
            {
                XmlDocument doc = GetTicketInfoXml(factory, passengerNumber);
                if (doc == null) return;
                string wantDigits = TicketNumericPart(ticketNumber);
                List<XmlNode> section = FindMatchingTicketSection(doc, wantDigits);
                if (section == null) return;

                // ---- Fare block (GenQuoteDetails) ----
                XmlNode gq = FindSiblingInSection(section, "GenQuoteDetails");
                if (gq != null)
                {
                    // When the collected currency (TotCurrency) differs from BaseFareCurrency, the
                    // equivalent amount and its currency stand in for the base fare.
                    string baseAmt = SelectInner(gq, "BaseFareAmt");
                    string baseCcy = SelectInner(gq, "BaseFareCurrency");
                    string totAmtRaw = SelectInner(gq, "TotAmt");
                    bool totalIsAdc = HasAdcSuffix(totAmtRaw);
                    string totAmt = StripFareSuffix(totAmtRaw);
                    string totCcy = SelectInner(gq, "TotCurrency");
                    string equivAmt = SelectInner(gq, "EquivAmt");
                    string equivCcy = SelectInner(gq, "EquivCurrency");

                    bool foreignCollection = !string.IsNullOrEmpty(totCcy)
                        && !string.IsNullOrEmpty(baseCcy) && !totCcy.Equals(baseCcy);
                    double baseD = 0;
                    if (foreignCollection)
                    {
                        double.TryParse(equivAmt, NumberStyles.Any, CultureInfo.InvariantCulture, out baseD);
                        if (!string.IsNullOrEmpty(equivCcy)) { baseCcy = equivCcy; }
                    }
                    else
                    {
                        double.TryParse(baseAmt, NumberStyles.Any, CultureInfo.InvariantCulture, out baseD);
                    }
                    if (baseD > 0 && !fareFromFiledFare)
                    {
                        ticket["base_fare"] = baseD;
                        ticket["base_currency"] = baseCcy ?? "";
                    }
                    double totD = 0;
                    double.TryParse(totAmt, NumberStyles.Any, CultureInfo.InvariantCulture, out totD);
                    if (totD > 0 && !totalAlreadyPresent && !totalIsAdc)
                    {
                        ticket["total_amount"] = totD;
                    }

                    if (!string.IsNullOrEmpty(equivAmt) && !equivalentAlreadyPresent)
                    {
                        double equivD = 0;
                        double.TryParse(equivAmt, NumberStyles.Any, CultureInfo.InvariantCulture, out equivD);
                        ticket["equiv_fare"] = equivD;
                        ticket["equiv_currency"] = equivCcy ?? "";
                    }

                    // Taxes from the ticket image; used only when the filed fare supplied none.
                    XmlNode taxColl = SelectNode(gq, "TaxDataAry");
                    if (taxColl != null)
                    {
                        JArray taxes = new JArray();
                        double taxTotal = 0;
                        foreach (XmlNode taxNode in taxColl.ChildNodes)
                        {
                            if (!"TaxData".Equals(taxNode.LocalName, StringComparison.OrdinalIgnoreCase)) continue;
                            string taxAmt = SelectInner(taxNode, "Amt");
                            string taxCountry = SelectInner(taxNode, "Country");
                            double a = 0;
                            double.TryParse(taxAmt, NumberStyles.Any, CultureInfo.InvariantCulture, out a);
                            taxes.Add(new JObject { ["code"] = taxCountry ?? "", ["amount"] = a, ["currency"] = totCcy ?? "" });
                            taxTotal += a;
                        }
                        if (taxes.Count > 0 && !taxesFromFiledFare) { ticket["taxes"] = taxes; ticket["tax_total"] = taxTotal; totalSummedFromImageTaxes = true; }
                    }

                    // A total carrying the additional-collection marker is not taken as it stands;
                    // the total is derived from base fare plus taxes instead.
                    if (totalIsAdc && !totalAlreadyPresent)
                    {
                        double baseFareD = ticket["base_fare"] != null ? (double)ticket["base_fare"] : 0;
                        double taxTotalD = ticket["tax_total"] != null ? (double)ticket["tax_total"] : 0;
                        if (baseFareD > 0) ticket["total_amount"] = baseFareD + taxTotalD;
                    }

                    // Image taxes were filled in next to an existing total that no longer adds up:
                    // in one currency the total is corrected, across currencies it is left and flagged.
                    if (totalSummedFromImageTaxes && totalAlreadyPresent)
                    {
                        double baseFareD = ticket["base_fare"] != null ? (double)ticket["base_fare"] : 0;
                        double taxTotalD = ticket["tax_total"] != null ? (double)ticket["tax_total"] : 0;
                        double totalD = ticket["total_amount"] != null ? (double)ticket["total_amount"] : 0;
                        string baseCcyTicket = ticket["base_currency"] != null ? (string)ticket["base_currency"] : "";
                        if (Math.Abs(baseFareD + taxTotalD - totalD) > 0.01)
                        {
                            if (string.IsNullOrEmpty(totCcy) || string.IsNullOrEmpty(baseCcyTicket)
                                || totCcy.Equals(baseCcyTicket, StringComparison.OrdinalIgnoreCase))
                            {
                                ticket["total_amount"] = (!totalIsAdc
                                    && totD > 0 && Math.Abs(baseFareD + taxTotalD - totD) <= 0.01)
                                    ? totD
                                    : baseFareD + taxTotalD;
                            }
                            else
                            {
                                AddWarning("ticketFareXml", $"Taxes filled from ticket image but total left unreconciled for pax {passengerNumber} ticket {ticketNumber}: filed base is {baseCcyTicket} while image taxes are {totCcy} — cross-currency, not safely summable.",
                                    new { passengerNumber, ticketNumber, cause = "taxCurrencyMismatch", baseCcy = baseCcyTicket, taxCcy = totCcy }, null);
                            }
                        }
                    }
                }

                // ---- FareConstruction block ----
                XmlNode fc = FindSiblingInSection(section, "FareConstruction");
                if (fc != null)
                {
                    string construct = SelectInner(fc, "FareConstructText");
                    if (!string.IsNullOrEmpty(construct) && string.IsNullOrEmpty((string)ticket["fare_construction"]))
                    {
                        ticket["fare_construction"] = construct;
                    }
                }

                // ---- Tax expansion: the XT summary bucket → its XT components ----
                if (totalSummedFromImageTaxes)
                {
                    JArray taxesBefore = ticket["taxes"] as JArray;
                    if (taxesBefore != null)
                    {
                        ticket["taxes"] = ExpandXtTaxes(taxesBefore, (string)ticket["fare_construction"], passengerNumber, ticketNumber);
                    }
                }

                // ---- Endorsement — prefer the 3-line ENDORSEMENT BOX over the FreeText bundle ----
                XmlNode eb = FindSiblingInSection(section, "EndorsementBox");
                if (eb != null)
                {
                    string e1 = SelectInner(eb, "Endors1");
                    string e2 = SelectInner(eb, "Endors2");
                    string e3 = SelectInner(eb, "Endors3");
                    string box = e1 + e2 + e3;
                    if (!string.IsNullOrEmpty(box) && string.IsNullOrEmpty((string)ticket["endorsement"]))
                    {
                        ticket["endorsement"] = box;
                    }
                }
                if (string.IsNullOrEmpty((string)ticket["endorsement"]))
                {
                    foreach (XmlNode ft in section)
                    {
                        if (ft == null || !"FreeText".Equals(ft.LocalName, StringComparison.OrdinalIgnoreCase)) continue;
                        string kindCode = SelectInner(ft, "InfoType");
                        if (kindCode != "0010") continue;
                        var emitted = new List<string>();
                        foreach (XmlNode textNode in ft.SelectNodes(".//*[local-name()='Text']"))
                        {
                            string v = (textNode.InnerText ?? "").Trim();
                            if (v.Length > 0) emitted.Add(v);
                        }
                        if (emitted.Count > 0)
                        {
                            ticket["endorsement"] = string.Join(" ", emitted.ToArray());
                            break;
                        }
                    }
                }

                // ---- Form of payment via OtherFOP type=1 (Credit) / type=2 (Cash) ----
                if (string.IsNullOrEmpty((string)ticket["form_of_payment"]))
                {
                    XmlNode otherFop = FindSiblingInSection(section, "OtherFOP");
                    if (otherFop != null)
                    {
                        string fopType = SelectInner(otherFop, "Type");
                        if (fopType == "1") ticket["form_of_payment"] = "Credit";
                        else if (fopType == "2") ticket["form_of_payment"] = "Cash";
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning("ticketFareXml", $"PopulateTicketFareFromXml failed for pax {passengerNumber} ticket {ticketNumber}: {ex.Message}",
                    new { passengerNumber, ticketNumber }, ex);
            }
        }

        private void PopulateExchangeInfo(JObject ticket, string ticketNumber, int passengerNumber, GalileoDesktopFactory factory)
        {
            if (factory == null) return;
            try
            {
                XmlDocument doc = GetTicketInfoXml(factory, passengerNumber);
                if (doc == null) return;
                string wantDigits = TicketNumericPart(ticketNumber);
                List<XmlNode> section = FindMatchingTicketSection(doc, wantDigits);
                XmlNode excSeg = FindSiblingInSection(section, "ExchangeTicket");
                if (excSeg == null) return;
                string origFull = NormaliseTicketNumber(SelectInner(excSeg, "OriginalTkNum"));
                if (string.IsNullOrEmpty(origFull)) return;
                ticket["exchanged_from_ticket_number"] = origFull;
                double residual = 0;
                double.TryParse(StripFareSuffix(SelectInner(excSeg, "ResidualAmt")), NumberStyles.Any, CultureInfo.InvariantCulture, out residual);
                if (residual > 0) ticket["residual_amount"] = residual;

                // Additional collection: GenQuoteDetails.TotAmt when it carries the marker suffix,
                // otherwise the section's Fare when that carries it.
                double adc = 0;
                XmlNode gqOwn = FindSiblingInSection(section, "GenQuoteDetails");
                if (gqOwn != null)
                {
                    string ownTot = SelectInner(gqOwn, "TotAmt");
                    if (HasAdcSuffix(ownTot))
                    {
                        double.TryParse(StripFareSuffix(ownTot), NumberStyles.Any, CultureInfo.InvariantCulture, out adc);
                    }
                }
                if (adc <= 0 && section != null && section.Count > 0)
                {
                    string fyOwn = SelectInner(section[0], "Fare");
                    if (HasAdcSuffix(fyOwn))
                    {
                        double.TryParse(StripFareSuffix(fyOwn), NumberStyles.Any, CultureInfo.InvariantCulture, out adc);
                    }
                }
                if (adc > 0) ticket["additional_collection_amount"] = adc;

                // Original lineage: a different section carries the original ticket's own
                // GenQuoteDetails, so the new total can be cross-checked against the original
                // total and against the residual.
                List<XmlNode> origSection = FindSectionByFullTicketNumber(doc, origFull);
                if (origSection == null)
                {
                    AddWarning("exchangeInfo", $"Exchange lineage {origFull} declared for ticket {ticketNumber} but no matching section in TicketInfoDisplay — original amounts not captured.",
                        new { passengerNumber, ticketNumber, originalTicket = origFull }, null);
                    return;
                }
                XmlNode gqOrig = FindSiblingInSection(origSection, "GenQuoteDetails");
                if (gqOrig == null) return;
                double origBase = 0, origTotal = 0;
                double.TryParse(SelectInner(gqOrig, "BaseFareAmt"), NumberStyles.Any, CultureInfo.InvariantCulture, out origBase);
                double.TryParse(StripFareSuffix(SelectInner(gqOrig, "TotAmt")), NumberStyles.Any, CultureInfo.InvariantCulture, out origTotal);
                string origCcy = SelectInner(gqOrig, "TotCurrency");
                if (string.IsNullOrEmpty(origCcy)) { origCcy = SelectInner(gqOrig, "BaseFareCurrency"); }
                double origTaxTotal = 0;
                XmlNode origTaxColl = SelectNode(gqOrig, "TaxDataAry");
                if (origTaxColl != null)
                {
                    foreach (XmlNode taxNode in origTaxColl.ChildNodes)
                    {
                        if (!"TaxData".Equals(taxNode.LocalName, StringComparison.OrdinalIgnoreCase)) continue;
                        double a = 0;
                        double.TryParse(SelectInner(taxNode, "Amt"), NumberStyles.Any, CultureInfo.InvariantCulture, out a);
                        origTaxTotal += a;
                    }
                }
                if (origBase > 0) ticket["original_fare_amount"] = origBase;
                if (origTaxTotal > 0) ticket["original_tax_amount"] = origTaxTotal;
                if (origTotal > 0) ticket["original_total_amount"] = origTotal;
                if (!string.IsNullOrEmpty(origCcy)) ticket["original_currency"] = origCcy;

                double total = ticket["total_amount"] != null ? (double)ticket["total_amount"] : 0;
                string newCcy = ticket["base_currency"] != null ? (string)ticket["base_currency"] : "";
                bool sameCcy = string.IsNullOrEmpty(newCcy) || string.IsNullOrEmpty(origCcy) || newCcy.Equals(origCcy, StringComparison.OrdinalIgnoreCase);
                if (adc > 0 && total > 0 && sameCcy)
                {
                    bool fitsTotal = (origTotal > 0 && Math.Abs(total - origTotal - adc) <= 0.01);
                    bool fitsBase = (residual > 0 && Math.Abs(total - residual - adc) <= 0.01);
                    if (!fitsTotal && !fitsBase)
                    {
                        AddWarning("exchangeInfo", $"ADC cross-check mismatch for ticket {ticketNumber}: declared {adc} fits neither (new {total} - original {origTotal}) nor (new {total} - residual {residual}).",
                            new { passengerNumber, ticketNumber, adc, newTotal = total, originalTotal = origTotal, residual }, null);
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning("exchangeInfo", $"PopulateExchangeInfo failed for pax {passengerNumber} ticket {ticketNumber}: {ex.Message}",
                    new { passengerNumber, ticketNumber }, ex);
            }
        }

        private static bool HasAdcSuffix(string amt)
        {
            return !string.IsNullOrEmpty(amt)
                && System.Text.RegularExpressions.Regex.IsMatch(amt, @"[0-9\.]+A$");
        }

        private static List<XmlNode> FindSectionByFullTicketNumber(XmlDocument doc, string fullDigits)
        {
            if (string.IsNullOrEmpty(fullDigits)) return null;
            foreach (List<XmlNode> sec in GroupTicketSections(doc))
            {
                XmlNode header = sec[0];
                string secDigits = NormaliseTicketNumber(SelectInner(header, "AirV") + SelectInner(header, "FirstTkNum"));
                if (fullDigits.Equals(secDigits, StringComparison.Ordinal)) return sec;
            }
            return null;
        }

        /// <summary>
        /// Replaces the XT bucket with its components read from the fare construction string,
        /// only when the components sum to the bucket's own amount. Otherwise the taxes are
        /// returned untouched.
        /// </summary>
        private JArray ExpandXtTaxes(JArray taxes, string fareConstruction, int passengerNumber, string ticketNumber)
        {
            if (taxes == null || taxes.Count == 0 || string.IsNullOrEmpty(fareConstruction)) return taxes;
            JObject xtEntry = null;
            foreach (JToken token in taxes)
            {
                var entry = token as JObject;
                if (entry != null)
                {
                    string code = (string)entry["code"];
                    if (!string.IsNullOrEmpty(code) && code.Trim().ToUpperInvariant() == "XT")
                    {
                        xtEntry = entry;
                        break;
                    }
                }
            }
            if (xtEntry == null) return taxes;

            double xtAmount = 0;
            try { xtAmount = xtEntry["amount"] == null ? 0 : xtEntry["amount"].Value<double>(); }
            catch { return taxes; }

            // The last XT clause of the construction string supplies the components.
            var markers = System.Text.RegularExpressions.Regex.Matches(
                fareConstruction, @"XT\s*((?:\d+\.\d{2}[A-Z0-9]{2})+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (markers.Count == 0) return taxes;
            string last = markers[markers.Count - 1].Groups[1].Value;
            var parsed = new List<JObject>();
            double sum = 0;
            var comp = System.Text.RegularExpressions.Regex.Matches(last, @"(\d+\.\d{2})([A-Z0-9]{2})");
            foreach (System.Text.RegularExpressions.Match m in comp)
            {
                double a;
                if (!double.TryParse(m.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out a))
                {
                    return taxes;
                }
                sum += a;
                var entry = new JObject { ["code"] = m.Groups[2].Value.ToUpperInvariant(), ["amount"] = a };
                if (xtEntry["currency"] != null) entry["currency"] = xtEntry["currency"].DeepClone();
                parsed.Add(entry);
            }
            if (parsed.Count == 0) return taxes;
            if (Math.Abs(sum - xtAmount) > 0.01)
            {
                AddWarning("ticketTaxXt", $"XT components do not sum to the bucket for pax {passengerNumber} ticket {ticketNumber} ({sum.ToString("0.00", CultureInfo.InvariantCulture)} vs {xtAmount.ToString("0.00", CultureInfo.InvariantCulture)}) - keeping XT unexpanded",
                    new { passengerNumber, ticketNumber, componentSum = sum, bucketAmount = xtAmount, fareConstruct = fareConstruction }, null);
                return taxes;
            }

            var expanded = new JArray();
            foreach (JToken token in taxes)
            {
                if (!ReferenceEquals(token, xtEntry)) expanded.Add(token.DeepClone());
            }
            foreach (JObject p in parsed) expanded.Add(p);
            return expanded;
        }

        /// <summary>
        /// Strips a trailing BULK, BT, IT or A marker from an amount ("508.00A", "277.00BULK" → the plain figure).
        /// </summary>
        private static string StripFareSuffix(string amt)
        {
            if (string.IsNullOrEmpty(amt)) return amt;
            if (System.Text.RegularExpressions.Regex.IsMatch(amt, @"[0-9\.]+BULK$"))
                return amt.Substring(0, amt.Length - 4);
            if (System.Text.RegularExpressions.Regex.IsMatch(amt, @"[0-9\.]+BT$")
                || System.Text.RegularExpressions.Regex.IsMatch(amt, @"[0-9\.]+IT$"))
                return amt.Substring(0, amt.Length - 2);
            if (System.Text.RegularExpressions.Regex.IsMatch(amt, @"[0-9\.]+A$"))
                return amt.Substring(0, amt.Length - 1);
            return amt;
        }

        /// <summary>Inner text of the first element under the slash-joined path, or empty.</summary>
        private static string SelectInner(XmlNode root, string path)
        {
            XmlNode n = SelectNode(root, path);
            if (n == null) return "";
            return (n.InnerText ?? "").Trim();
        }

        /// <summary>First element under the slash-joined path, or null.</summary>
        private static XmlNode SelectNode(XmlNode root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path)) return null;
            XmlNode cur = root;
            foreach (string segName in path.Split('/'))
            {
                if (cur == null) return null;
                XmlNode next = null;
                foreach (XmlNode ch in cur.ChildNodes)
                {
                    if (segName.Equals(ch.LocalName, StringComparison.OrdinalIgnoreCase))
                    {
                        next = ch;
                        break;
                    }
                }
                cur = next;
            }
            return cur;
        }

        private JArray ExtractCoupons(string ticketNumber, int passengerNumber, BookingFile bfWithFares, GalileoDesktopFactory factory)
        {
            JArray arr = new JArray();
            var segmentToTicket = BuildSegmentToTicketMap(passengerNumber);
            Dictionary<int, string> segmentStatus = BuildCouponStatusBySegment(ticketNumber, passengerNumber, factory);

            if (bfWithFares != null && bfWithFares.FiledFares != null)
            {
                AirFiledFareQuote quote = FindFiledFareForTicket(ticketNumber, passengerNumber, bfWithFares);
                if (quote != null && quote.SegmentNumbers != null)
                {
                    // Per-segment fare conditions are looked up by segment number.
                    AirFiledFare fare = null;
                    if (quote.Fares != null)
                    {
                        fare = quote.Fares.FirstOrDefault(f => f.Passengers != null && f.Passengers.Any(p => p.PassengerNumber == passengerNumber));
                        if (fare == null && quote.Fares.Count > 0) fare = quote.Fares[0];
                    }
                    int idx = 0;
                    foreach (int segNum in quote.SegmentNumbers)
                    {
                        idx++;
                        var seg = bookingFile.AirSegments != null ? bookingFile.AirSegments.FirstOrDefault(s => s.SegmentNumber == segNum) : null;
                        if (seg != null)
                        {
                            AirFiledFareSegment fareSeg = null;
                            if (fare != null && fare.SegmentInformation != null)
                            {
                                fareSeg = fare.SegmentInformation.FirstOrDefault(si => si.SegmentNumber == segNum);
                            }
                            string fareBasis = fareSeg != null ? (fareSeg.FareBasis ?? "") : "";
                            string baggage = fareSeg != null ? (fareSeg.BaggageAllowance ?? "") : "";
                            string nvb = fareSeg != null && fareSeg.NotValidBeforeDate.HasValue ? fareSeg.NotValidBeforeDate.Value.ToString("yyyy-MM-dd") : "";
                            string nva = fareSeg != null && fareSeg.NotValidAfterDate.HasValue ? fareSeg.NotValidAfterDate.Value.ToString("yyyy-MM-dd") : "";
                            string carrierCode = seg.Carrier != null ? (seg.Carrier.Code ?? "") : "";
                            string carrierName = seg.Carrier != null ? (seg.Carrier.Name ?? "") : "";
                            string flightNum = seg.FlightNumber.ToString();
                            string depTerminal = seg.OriginTerminal ?? "";
                            string arrTerminal = seg.DestinationTerminal ?? "";
                            int couponNum = idx;
                            string seriesTicket = ticketNumber;
                            if (segmentToTicket.ContainsKey(segNum))
                            {
                                var sm = segmentToTicket[segNum];
                                couponNum = sm.CouponNumber;
                                seriesTicket = sm.TicketNumber;
                            }
                            arr.Add(new JObject
                            {
                                ["coupon_number"] = couponNum,
                                ["ticket_number"] = seriesTicket,
                                ["status"] = segmentStatus.ContainsKey(segNum) ? segmentStatus[segNum] : "OPEN",
                                ["segment_number"] = segNum,
                                ["carrier_code"] = carrierCode,
                                ["carrier_name"] = carrierName,
                                ["flight_number"] = flightNum,
                                ["booking_class"] = seg.BookingClass ?? "",
                                ["class_of_service"] = seg.BookingClass ?? "",
                                ["operating_flight_name"] = seg.OperatingFlightName ?? "",
                                ["operated_by"] = seg.OperatedBy != null ? (seg.OperatedBy.Code ?? "") : "",
                                ["segment_status"] = seg.SegmentStatusCode ?? "",
                                ["journey_start_datetime"] = seg.StartDateTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                                ["journey_end_datetime"] = seg.EndDateTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                                ["origin"] = BuildLocation(seg.Origin, depTerminal),
                                ["destination"] = BuildLocation(seg.Destination, arrTerminal),
                                ["fare_basis"] = fareBasis,
                                ["baggage"] = baggage,
                                ["not_valid_before"] = nvb,
                                ["not_valid_after"] = nva,
                                ["departure_date"] = seg.StartDateTime.ToString("yyyy-MM-dd")
                            });
                        }
                    }
                }
            }

            if (arr.Count == 0 && factory != null)
            {
                arr = ExtractCouponsFromXml(ticketNumber, passengerNumber, factory);
            }

            return arr;
        }
    }
}
