/*
 * Turns one passenger's ticket XML and the terminal's command output into JSON coupon records,
 * per-segment coupon status maps, ticket issue dates, remarks, agency data, onboard service
 * details and journey metrics. Ticket XML is fetched per passenger through GetTicketInfoXml, split
 * by GroupTicketSections into one section per ETicketNum header, and narrowed by
 * FindMatchingTicketSection to the section whose ticket number range holds the requested ticket.
 * Each AirSegInfo coupon is tied back to a booked air segment by FindBookingSegmentForCoupon,
 * which matches on date, carrier, origin and destination. Service and metric lookups send one
 * terminal command per segment and keep the result in serviceInfoCache or journeyMetricsCache, so
 * later calls for the same segment reuse it. Failures are caught and reported through AddWarning,
 * and callers get empty collections or strings instead of exceptions.
 */
using Lorrefen.TravMis.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Lorrefen.TravMis.DataLayer
{
    // ============================================================
    // PnrExtractor — COUPONS / REMARKS / AGENCY
    // ============================================================
    // Parses ticket XML <ValidTicketInfo>...</ValidTicketInfo>
    // Helpers: ExtractCouponsFromXml, BuildCouponStatusBySegment, BuildCouponStatusBySegmentAllTickets,
    // GetTicketIssueDateFromXml, FindBookingSegmentForCoupon, GroupTicketSections, FindMatchingTicketSection
    // Other extractors: ExtractRemarks, ExtractAgency, GetSegmentServiceInfo, GetJourneyMetrics
    // ============================================================
    internal partial class PnrExtractor
    {
        // ============================================================
        // COUPONS
        // ============================================================
        private JArray ExtractCouponsFromXml(string ticketNumber, int passengerNumber, GalileoDesktopFactory factory)
        {
            // Returned on every path, including after an exception, so coupons added before a
            // failure are still handed back.
            JArray coupons = new JArray();
            // These counters sit outside the try block so the closing warnings can report them
            // even after an exception.
            int airSegInfoFound = 0;
            int sectionsFound = 0;
            // Set only when no ticket section matched; a null document returns with this still
            // null, so no couponsEmpty warning is raised in that case.
            string softFailReason = null;
            try
            {
                XmlDocument doc = GetTicketInfoXml(factory, passengerNumber);
                if (doc == null) return coupons;

                // The requested ticket with any carrier prefix removed, since the XML range fields
                // hold digits only.
                string numericPart = TicketNumericPart(ticketNumber);

                // Group <ValidTicketInfo> children into one section per <ETicketNum> header.
                // This prevents collisions when two tickets share a FirstTkNum prefix (e.g. ...030 and ...035).
                // A section owns FirstTkNum/LastTkNum plus all AirSegInfo children until the next ETicketNum.
                List<List<XmlNode>> sections = GroupTicketSections(doc);
                sectionsFound = sections.Count;

                // This is null only when the XML has no ETicketNum section at all, because
                // FindMatchingTicketSection otherwise falls back to the first section.
                List<XmlNode> matched = FindMatchingTicketSection(doc, numericPart);
                if (matched == null)
                {
                    softFailReason = $"no ETicketNum section matched (sectionsFound={sectionsFound}, numericPart={numericPart})";
                    return coupons;
                }
                // Entries here are keyed by booking segment number and override both the computed
                // ticket number and the coupon number when a coupon maps to that segment.
                Dictionary<int, TkneEntry> tkneBySegNum = BuildSegmentToTicketMap(passengerNumber);
                // usedConjunctionFallback records that a ticket boundary was inferred from a
                // CouponNum drop; tkneMatchedAny records that at least one coupon was backed by a
                // TKNE entry. Together they decide whether the closing warning is raised.
                bool usedConjunctionFallback = false;
                bool tkneMatchedAny = false;

                // Expand TKNE block prefix without a per-coupon TKNE (e.g. 2245415824029 from first TKNE + .030 + .035).
                // Conjunction detection: if a coupon has CouponNum less than the previous one, it belongs to the next conjunction.
                string airV = SelectInner(matched[0], "AirV");
                // Read from matched[0], which is always the section's ETicketNum header node.
                string firstTkNum = SelectInner(matched[0], "FirstTkNum");
                long firstTkNumBase;
                // NumberStyles.None accepts digits only, so a sign, spaces or separators make the
                // parse fail and send every coupon to the raw-text branch below.
                bool firstTkNumValid = long.TryParse(firstTkNum, NumberStyles.None, CultureInfo.InvariantCulture, out firstTkNumBase);
                // Starting at zero means the first coupon can never count as a conjunction
                // boundary.
                int prevCouponNum = 0;
                int conjunctionBoundaryCount = 0;
                // Counts only AirSegInfo nodes, starting at 1, and stands in as the coupon number
                // when CouponNum is missing or not an integer.
                int indexInSection = 0;

                foreach (XmlNode node in matched)
                {
                    if (!"AirSegInfo".Equals(node.LocalName, StringComparison.OrdinalIgnoreCase)) continue;
                    airSegInfoFound++;
                    indexInSection++;

                    string couponNum = SelectInner(node, "CouponNum");
                    string couponStatus = SelectInner(node, "CouponStatus");
                    string statusCode = SelectInner(node, "Status");
                    string fltNum = SelectInner(node, "FltNum");
                    string couponAirV = SelectInner(node, "AirV");
                    string bic = SelectInner(node, "BIC");
                    string dt = SelectInner(node, "Dt");
                    string startTm = SelectInner(node, "StartTm");
                    string startAirp = SelectInner(node, "StartAirp");
                    string endAirp = SelectInner(node, "EndAirp");
                    string allowCnt = SelectInner(node, "AllowCnt");
                    string allowInd = SelectInner(node, "AllowInd");
                    string notBeforeDt = SelectInner(node, "NotValidBeforeDt");
                    string notAfterDt = SelectInner(node, "NotValidAfterDt");
                    string fic = SelectInner(node, "FIC");

                    int parsedCouponNum;
                    // A CouponNum that fails to parse becomes the coupon's position within the
                    // section.
                    int curCouponNum = int.TryParse(couponNum, out parsedCouponNum) ? parsedCouponNum : indexInSection;
                    // The curCouponNum > 0 guard keeps zero or negative values from opening a
                    // boundary. For CouponNums 1, 2, 3, 4, 1, 2 the fifth coupon drops below 4, so
                    // the count becomes 1 and coupons five and six move to the next ticket.
                    if (curCouponNum > 0 && curCouponNum < prevCouponNum)
                    {
                        conjunctionBoundaryCount++;
                        usedConjunctionFallback = true;
                    }
                    // Always updated, so each comparison is against the coupon just before it.
                    prevCouponNum = curCouponNum;

                    string ticketNum;
                    if (firstTkNumValid)
                    {
                        // With FirstTkNum 2245415824029 and one boundary seen, this gives
                        // 2245415824030, prefixed as "AirV-" when the header has a carrier.
                        long ticketNumValue = firstTkNumBase + conjunctionBoundaryCount;
                        ticketNum = (string.IsNullOrEmpty(airV) ? "" : airV + "-") + ticketNumValue.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // When FirstTkNum is not all digits, every coupon gets the raw FirstTkNum
                        // and any boundaries counted above have no effect.
                        ticketNum = (string.IsNullOrEmpty(airV) ? "" : airV + "-") + firstTkNum;
                    }

                    // Update coupon with TKNE unique ticket number if available
                    AirSegment segForLookup = FindBookingSegmentForCoupon(dt, couponAirV, startAirp, endAirp);
                    // A TKNE entry for the matched segment replaces both the computed ticket and
                    // the coupon number, and suppresses the closing conjunction warning.
                    if (segForLookup != null && tkneBySegNum.ContainsKey(segForLookup.SegmentNumber))
                    {
                        TkneEntry tkneEntry = tkneBySegNum[segForLookup.SegmentNumber];
                        ticketNum = tkneEntry.TicketNumber;
                        curCouponNum = tkneEntry.CouponNumber;
                        tkneMatchedAny = true;
                    }

                    // Each coupon carries the same keys whether or not a booking segment matched;
                    // unmatched coupons get empty strings, and zero for segment_number.
                    JObject coupon = new JObject();
                    coupon["coupon_number"] = curCouponNum;
                    coupon["ticket_number"] = ticketNum;
                    // CouponStatus is preferred, and Status is used only when CouponStatus is null
                    // or empty.
                    coupon["status"] = !string.IsNullOrEmpty(couponStatus) ? couponStatus : statusCode;
                    // Zero marks a coupon that could not be tied to a booked segment.
                    coupon["segment_number"] = segForLookup != null ? segForLookup.SegmentNumber : 0;
                    coupon["carrier_code"] = couponAirV ?? "";
                    coupon["carrier_name"] = (segForLookup?.Carrier != null) ? (segForLookup.Carrier.Name ?? "") : "";
                    coupon["flight_number"] = fltNum ?? "";
                    coupon["booking_class"] = bic ?? "";
                    // Both booking_class and class_of_service take the same BIC value.
                    coupon["class_of_service"] = bic ?? "";
                    coupon["operating_flight_name"] = segForLookup?.OperatingFlightName ?? "";
                    coupon["operated_by"] = (segForLookup?.OperatedBy != null) ? (segForLookup.OperatedBy.Code ?? "") : "";
                    coupon["segment_status"] = segForLookup?.SegmentStatusCode ?? "";
                    coupon["fare_basis"] = fic ?? "";
                    // String concatenation treats null as empty, so a count "2" with indicator
                    // "PC" gives "2PC", and both missing gives an empty string.
                    coupon["baggage"] = (allowCnt + allowInd).Trim();
                    // FormatXmlDate returns an empty string unless the input is exactly eight
                    // characters.
                    coupon["not_valid_before"] = FormatXmlDate(notBeforeDt);
                    coupon["not_valid_after"] = FormatXmlDate(notAfterDt);
                    coupon["departure_date"] = FormatXmlDate(dt);

                    if (segForLookup != null)
                    {
                        // Times come from the booking segment and are written without a time zone
                        // offset.
                        coupon["journey_start_datetime"] = segForLookup.StartDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                        coupon["journey_end_datetime"] = segForLookup.EndDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                        coupon["origin"] = BuildLocation(segForLookup.Origin, segForLookup.OriginTerminal ?? "");
                        coupon["destination"] = BuildLocation(segForLookup.Destination, segForLookup.DestinationTerminal ?? "");
                    }
                    else
                    {
                        // Fallback when segment lookup fails - derive from XML
                        coupon["journey_start_datetime"] = JoinDateTime(dt, startTm);
                        // The coupon XML offers no arrival time, so the end stays empty when no
                        // segment matched.
                        coupon["journey_end_datetime"] = "";
                        // Only the airport code is known here, so the other location fields stay
                        // blank.
                        coupon["origin"] = BuildLeanLocation(startAirp);
                        coupon["destination"] = BuildLeanLocation(endAirp);
                    }

                    coupons.Add(coupon);
                }

                // Warns only when a boundary was inferred and no coupon at all was backed by TKNE,
                // since an airline that numbers coupons sequentially across tickets would never
                // trigger a drop.
                if (usedConjunctionFallback && !tkneMatchedAny)
                {
                    AddWarning("conjunctionFallbackUsed",
                        $"Conjunction split inferred from XML CouponNum drops without TKNE backing for pax {passengerNumber} ticket {ticketNumber} (sectionsFound={sectionsFound}, airSegInfoCount={airSegInfoFound}) — boundary may be wrong if airline emits sequential CouponNums",
                        new { paxNo = passengerNumber, ticket = ticketNumber, airSegInfoFound });
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop early, and the coupons built before it are still
                // returned.
                AddWarning("couponsXml", $"ExtractCouponsFromXml failed for pax {passengerNumber} ticket {ticketNumber}: {ex.Message}", new { paxNo = passengerNumber, ticket = ticketNumber }, ex);
            }
            // The couponsEmpty warning covers only the no-section case; an empty result for other
            // reasons raises nothing here.
            if (coupons.Count == 0 && softFailReason != null)
            {
                AddWarning("couponsEmpty",
                    $"No coupons emitted for pax {passengerNumber} ticket {ticketNumber}: {softFailReason} (airSegInfoCount={airSegInfoFound})",
                    new { paxNo = passengerNumber, ticket = ticketNumber, sectionsFound, airSegInfoFound, reason = softFailReason });
            }
            return coupons;
        }

        private Dictionary<int, string> BuildCouponStatusBySegmentAllTickets(GalileoDesktopFactory factory)
        {
            // This map is keyed by booking segment number, and it merges statuses from every
            // real passenger's ticket XML.
            Dictionary<int, string> bySegmentNumber = new Dictionary<int, string>();
            if (factory == null) return bySegmentNumber;
            // Without passengers there is nothing to read, so an empty map is returned.
            if (bookingFile.Passengers == null) return bySegmentNumber;

            // Compared case-insensitively, so "void" and "VOID" are both treated as superseded.
            HashSet<string> supersededStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "EXCH", "VOID", "RFND" };

            foreach (Person pax in bookingFile.Passengers)
            {
                if (!IsRealPassenger(pax)) continue;
                try
                {
                    // Unlike the single-ticket lookup, every section of each passenger's document
                    // is scanned, not just one ticket's range.
                    XmlDocument doc = GetTicketInfoXml(factory, pax.PassengerNumber);
                    if (doc == null) continue;

                    // An exchanged, voided or refunded status gives way to any other status for the same segment.
                    var sections = GroupTicketSections(doc);
                    foreach (var section in sections)
                    {
                        foreach (XmlNode node in section)
                        {
                            // Only CouponStatus is read here; a coupon carrying only a Status
                            // value is skipped.
                            if (!"AirSegInfo".Equals(node.LocalName, StringComparison.OrdinalIgnoreCase)) continue;
                            string couponStatus = SelectInner(node, "CouponStatus");
                            if (string.IsNullOrEmpty(couponStatus)) continue;

                            AirSegment seg = FindBookingSegmentForCoupon(SelectInner(node, "Dt"), SelectInner(node, "AirV"), SelectInner(node, "StartAirp"), SelectInner(node, "EndAirp"));
                            // Coupons that match no booked segment add nothing to the map.
                            if (seg == null) continue;

                            int segNum = seg.SegmentNumber;
                            // The first status seen for a segment is kept unless it is superseded.
                            // For example, EXCH from one passenger followed by OK from another
                            // becomes OK, while OK followed by VOID stays OK, and of two ordinary
                            // statuses the first one wins.
                            if (!bySegmentNumber.ContainsKey(segNum))
                            {
                                bySegmentNumber[segNum] = couponStatus;
                            }
                            else if (supersededStatuses.Contains(bySegmentNumber[segNum]) && !supersededStatuses.Contains(couponStatus))
                            {
                                bySegmentNumber[segNum] = couponStatus;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The catch is per passenger, so one failing document skips only that
                    // passenger and the loop goes on.
                    AddWarning("couponStatusAll", $"BuildCouponStatusBySegmentAllTickets failed for pax {pax.PassengerNumber}: {ex.Message}", new { paxNo = pax.PassengerNumber }, ex);
                }
            }
            return bySegmentNumber;
        }

        private Dictionary<int, string> BuildCouponStatusBySegment(string ticketNumber, int passengerNumber, GalileoDesktopFactory factory)
        {
            // Keyed by booking segment number. A null factory returns an empty map without a
            // warning.
            Dictionary<int, string> bySegmentNumber = new Dictionary<int, string>();
            if (factory == null) return bySegmentNumber;
            try
            {
                XmlDocument doc = GetTicketInfoXml(factory, passengerNumber);
                if (doc == null) return bySegmentNumber;
                string numericPart = TicketNumericPart(ticketNumber);

                // Use section-aware matching to avoid same-prefix collisions (e.g. ...030 vs ...035).
                List<XmlNode> matched = FindMatchingTicketSection(doc, numericPart);
                if (matched != null)
                {
                    foreach (XmlNode node in matched)
                    {
                        if (!"AirSegInfo".Equals(node.LocalName, StringComparison.OrdinalIgnoreCase)) continue;
                        string couponStatus = SelectInner(node, "CouponStatus");
                        string statusCode = SelectInner(node, "Status");
                        // CouponStatus wins over Status, and coupons that have neither are
                        // skipped.
                        string effectiveStatus = !string.IsNullOrEmpty(couponStatus) ? couponStatus : statusCode;
                        if (string.IsNullOrEmpty(effectiveStatus)) continue;
                        string dt = SelectInner(node, "Dt");
                        string airV = SelectInner(node, "AirV");
                        string startAirp = SelectInner(node, "StartAirp");
                        string endAirp = SelectInner(node, "EndAirp");

                        AirSegment seg = FindBookingSegmentForCoupon(dt, airV, startAirp, endAirp);
                        // The first status found for a segment is kept; later coupons that map to
                        // the same segment are ignored.
                        if (seg != null && !bySegmentNumber.ContainsKey(seg.SegmentNumber))
                        {
                            bySegmentNumber[seg.SegmentNumber] = effectiveStatus;
                        }
                    }
                }

                // The flown-flag fallback runs only when no coupon produced a status, including
                // when the document has no ticket sections.
                if (bySegmentNumber.Count > 0) return bySegmentNumber;

                // Fallback: if per-coupon <AirSegInfo> map is empty, use <PNRBFRetrieve>/<AirSeg> with <FltFlownInd>.
                XmlNode retrieve = doc.SelectSingleNode("//PNRBFRetrieve");
                if (retrieve != null)
                {
                    foreach (XmlNode child in retrieve.ChildNodes)
                    {
                        if (child.NodeType != XmlNodeType.Element || !"AirSeg".Equals(child.LocalName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        int segNum;
                        // AirSeg entries without an integer SegNum are skipped.
                        if (!int.TryParse(SelectInner(child, "SegNum"), out segNum))
                        {
                            continue;
                        }

                        string flownInd = SelectInner(child, "FltFlownInd");
                        // Only a "Y" flag, in any case, produces an entry, and the synthetic
                        // status "FLOWN" is written; unflown segments stay absent from the map.
                        if ("Y".Equals(flownInd, StringComparison.OrdinalIgnoreCase) && !bySegmentNumber.ContainsKey(segNum))
                        {
                            bySegmentNumber[segNum] = "FLOWN";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the map is returned with whatever entries were added before the
                // exception.
                AddWarning("couponStatusMap", $"BuildCouponStatusBySegment failed for pax {passengerNumber} ticket {ticketNumber}: {ex.Message}", new { paxNo = passengerNumber, ticket = ticketNumber }, ex);
            }
            return bySegmentNumber;
        }

        private string GetTicketIssueDateFromXml(string ticketNumber, int passengerNumber, GalileoDesktopFactory factory)
        {
            // Every failure path returns an empty string, so callers cannot tell a missing date
            // from an error except through the warning.
            if (factory == null) return "";
            try
            {
                XmlDocument doc = GetTicketInfoXml(factory, passengerNumber);
                if (doc == null) return "";
                string numericPart = TicketNumericPart(ticketNumber);
                // Section-aware: find the section for this ticket and read <VndIssueDt> from its header.
                List<XmlNode> matched = FindMatchingTicketSection(doc, numericPart);
                // The Count check guards the matched[0] access, although sections built by
                // GroupTicketSections always hold at least their header.
                if (matched == null || matched.Count == 0) return "";
                // The issue date is read from the section header and reformatted from yyyyMMdd to
                // yyyy-MM-dd, or empty if it is not eight characters long.
                return FormatXmlDate(SelectInner(matched[0], "VndIssueDt"));
            }
            catch (Exception ex)
            {
                AddWarning("issueDateXml", $"GetTicketIssueDateFromXml failed for pax {passengerNumber} ticket {ticketNumber}: {ex.Message}", new { paxNo = passengerNumber, ticket = ticketNumber }, ex);
                return "";
            }
        }

        // Group <ValidTicketInfo> children into tickets. A <ETicketNum> opens a new ticket;
        // all subsequent elements belong to that ticket until the next <ETicketNum>.
        // This prevents collisions when two tickets share a FirstTkNum prefix (e.g. ...030 and ...035).
        // Returns: List of sections, where each section = list of nodes belonging to one ticket
        //   (ETicketNum, FirstTkNum, LastTkNum, VndIssueDt, AirSegInfo..., etc.)
        private static List<List<XmlNode>> GroupTicketSections(XmlDocument doc)
        {
            List<List<XmlNode>> sections = new List<List<XmlNode>>();
            // Only the first ValidTicketInfo element in the document is grouped.
            XmlNode root = (doc != null) ? doc.SelectSingleNode("//ValidTicketInfo") : null;
            if (root == null) return sections;

            // Stays null until the first ETicketNum, so any elements that come before it belong to
            // no section and are dropped.
            List<XmlNode> currentSection = null;
            foreach (XmlNode child in root.ChildNodes)
            {
                // Text, whitespace and comment nodes are skipped so that only elements are
                // grouped.
                if (child.NodeType != XmlNodeType.Element) continue;
                if ("ETicketNum".Equals(child.LocalName, StringComparison.OrdinalIgnoreCase))
                {
                    // New ticket header — close previous section and start a new one
                    currentSection = new List<XmlNode>();
                    // The header is added first, so section[0] is always the ETicketNum node and
                    // no section is ever empty.
                    currentSection.Add(child);
                    sections.Add(currentSection);
                }
                else if (currentSection != null)
                {
                    // Child of the current ticket
                    currentSection.Add(child);
                }
            }
            return sections;
        }

        // Pick the section whose FirstTkNum..LastTkNum range contains the requested numeric ticket.
        // LastTkNum may be short (e.g. "040" vs FirstTkNum "2242195968040") — expand prefix before comparing.
        // Fallback: if no range match, return the first section (if any) so existing structure still works.
        // Returns: List<XmlNode> (the section) or null if no section found.
        private static List<XmlNode> FindMatchingTicketSection(XmlDocument doc, string numericPart)
        {
            // Regroups the document on every call, so callers that already grouped it pay for the
            // walk twice.
            List<List<XmlNode>> sections = GroupTicketSections(doc);
            foreach (List<XmlNode> section in sections)
            {
                // Safe without a count check, because each section starts with its ETicketNum
                // header.
                XmlNode header = section[0];
                string firstTkNum = SelectInner(header, "FirstTkNum");
                string lastTkNum = SelectInner(header, "LastTkNum");
                if (IsInTicketRange(numericPart, firstTkNum, lastTkNum))
                {
                    return section;
                }
            }
            // Fallback: return first section (or null if none found)
            if (sections.Count == 0) return null;
            return sections[0];
        }

        // Find a named sibling (e.g. "FirstTkNum", "LastTkNum", "VndIssueDt") inside a section.
        // Returns: XmlNode or null if section is null or name is empty.
        private static XmlNode FindSiblingInSection(List<XmlNode> section, string name)
        {
            // Returns the first node whose local name matches case-insensitively, and skips null
            // entries.
            if (section == null || string.IsNullOrEmpty(name)) return null;
            foreach (XmlNode node in section)
            {
                if (node != null && name.Equals(node.LocalName, StringComparison.OrdinalIgnoreCase))
                {
                    return node;
                }
            }
            return null;
        }

        // ============================================================
        // SHARED UTILITIES
        // ============================================================

        private static bool IsInTicketRange(string numericPart, string firstTkNum, string lastTkNum)
        {
            // An empty request or an empty FirstTkNum never matches, and a single-ticket header
            // matches by exact text before any numeric parsing.
            if (string.IsNullOrEmpty(numericPart) || string.IsNullOrEmpty(firstTkNum)) return false;
            if (numericPart.Equals(firstTkNum, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrEmpty(lastTkNum)) return false;

            // With FirstTkNum 2242195968040 and LastTkNum "045", the expanded last is
            // 2242195968045, so a request for 2242195968042 falls inside the range.
            string expandedLast = ExpandLastTkNum(firstTkNum, lastTkNum);
            if (numericPart.Equals(expandedLast, StringComparison.OrdinalIgnoreCase)) return true;
            long first, last, requested;
            // All three values must be digits only; if any parse fails, the answer is false apart
            // from the exact-text matches above.
            if (long.TryParse(firstTkNum, NumberStyles.None, CultureInfo.InvariantCulture, out first)
                && long.TryParse(expandedLast, NumberStyles.None, CultureInfo.InvariantCulture, out last)
                && long.TryParse(numericPart, NumberStyles.None, CultureInfo.InvariantCulture, out requested))
            {
                // A reversed range, where the last number is below the first, matches nothing.
                if (last < first) return false;
                return requested >= first && requested <= last;
            }
            return false;
        }

        /// <summary>
        /// Finds the first booked air segment with the same departure date, carrier, origin and
        /// destination. If two booked segments share all four, every coupon maps to the earlier
        /// one.
        /// </summary>
        private AirSegment FindBookingSegmentForCoupon(string dt, string airV, string startAirp, string endAirp)
        {
            if (bookingFile.AirSegments == null) return null;
            foreach (AirSegment seg in bookingFile.AirSegments)
            {
                // The segment date is formatted to the XML's yyyyMMdd shape so the raw Dt text can
                // be compared directly.
                string segDate = seg.StartDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                string segCarrier = (seg.Carrier != null) ? (seg.Carrier.Code ?? "") : "";
                string origin = (seg.Origin != null) ? (seg.Origin.Code ?? "") : "";
                string destination = (seg.Destination != null) ? (seg.Destination.Code ?? "") : "";
                // The date is compared exactly and case-sensitively, while codes ignore case. A
                // null XML value never matches, because Equals(null) returns false and the date
                // comparison fails.
                if (dt == segDate && segCarrier.Equals(airV, StringComparison.OrdinalIgnoreCase)
                    && origin.Equals(startAirp, StringComparison.OrdinalIgnoreCase)
                    && destination.Equals(endAirp, StringComparison.OrdinalIgnoreCase))
                {
                    return seg;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes everything up to and including the first dash, so "XX-2245415824029" gives
        /// "2245415824029". Input without a dash is returned unchanged, and null or empty input
        /// gives an empty string.
        /// </summary>
        private static string TicketNumericPart(string ticketNumber)
        {
            if (string.IsNullOrEmpty(ticketNumber)) return "";
            int dash = ticketNumber.IndexOf('-');
            if (dash < 0) return ticketNumber;
            return ticketNumber.Substring(dash + 1);
        }

        // LastTkNum is often serial-only (e.g. 040) under compact venues; expand from FirstTkNum length.
        private static string ExpandLastTkNum(string firstTkNum, string lastTkNum)
        {
            // A missing value on either side returns LastTkNum as given, or empty when it is null.
            if (string.IsNullOrEmpty(firstTkNum) || string.IsNullOrEmpty(lastTkNum)) return lastTkNum ?? "";
            // A LastTkNum as long as FirstTkNum is taken as already complete.
            if (lastTkNum.Length >= firstTkNum.Length) return lastTkNum;
            // The leading digits of FirstTkNum fill in the missing prefix; "040" against a
            // 13-digit first number borrows its first 10 digits.
            return firstTkNum.Substring(0, firstTkNum.Length - lastTkNum.Length) + lastTkNum;
        }

        private static string FormatXmlDate(string yyyymmdd)
        {
            // Only the length is checked: any eight characters are split into 4-2-2 with dashes,
            // and any other length gives an empty string.
            if (string.IsNullOrEmpty(yyyymmdd) || yyyymmdd.Length != 8) return "";
            return yyyymmdd.Substring(0, 4) + "-" + yyyymmdd.Substring(4, 2) + "-" + yyyymmdd.Substring(6, 2);
        }

        /// <summary>
        /// Dt "yyyyMMdd" with hhmm "0730" gives "yyyy-MM-ddT07:30:00". A time shorter than four
        /// characters falls back to midnight, characters after the fourth are ignored, and a bad
        /// date gives an empty string.
        /// </summary>
        private static string JoinDateTime(string dt, string hhmm)
        {
            string formatted = FormatXmlDate(dt);
            if (string.IsNullOrEmpty(formatted)) return "";
            if (string.IsNullOrEmpty(hhmm) || hhmm.Length < 4) return formatted + "T00:00:00";
            return formatted + "T" + hhmm.Substring(0, 2) + ":" + hhmm.Substring(2, 2) + ":00";
        }

        /// <summary>
        /// Fallback location used when no booked segment matched: only the code is filled,
        /// is_airport is fixed to true, and a null code becomes an empty string.
        /// </summary>
        private static JObject BuildLeanLocation(string code)
        {
            JObject obj = new JObject();
            obj["code"] = code ?? "";
            obj["city_name"] = "";
            obj["airport_name"] = "";
            obj["country_code"] = "";
            obj["country_name"] = "";
            obj["is_airport"] = true;
            obj["terminal"] = "";
            return obj;
        }
        // ============================================================
        // REMARKS
        // ============================================================
        private JObject ExtractRemarks()
        {
            // Both arrays are always present in the result, even when the booking has no remarks.
            JObject remarks = new JObject();
            JArray unassociated = new JArray();
            JArray itinerary = new JArray();

            var itemRemarks = bookingFile.ItineraryRemarks;
            if (itemRemarks != null)
            {
                foreach (var r in itemRemarks)
                {
                    string text = r.Text ?? "";
                    // A null or zero segment number means the remark is tied to no segment; any
                    // other number sends it to the itinerary list. Only the text is kept, so the
                    // segment link itself is lost.
                    if (r.SegmentNumber == null || r.SegmentNumber == 0)
                    {
                        unassociated.Add(text);
                    }
                    else
                    {
                        itinerary.Add(text);
                    }
                }
            }

            remarks["unassociated"] = unassociated;
            remarks["itinerary"] = itinerary;
            return remarks;
        }

        // ============================================================
        // AGENCY
        // ============================================================
        private JObject ExtractAgency()
        {
            // Every field is copied from the shared utils instance, with null values turned into
            // empty strings so the JSON keys are always strings.
            JObject agency = new JObject();
            agency["name"] = utils.AgencyName ?? "";
            agency["pcc"] = utils.AgencyPCC ?? "";
            agency["address"] = utils.AgencyAddress ?? "";
            agency["city"] = utils.AgencyCity ?? "";
            agency["country"] = utils.AgencyCountry ?? "";
            agency["iata_number"] = utils.AgencyNumber ?? "";
            agency["agent_id"] = utils.AgentId ?? "";
            agency["agent_initials"] = utils.AgentInitials ?? "";
            return agency;
        }

        private ServiceInfo GetSegmentServiceInfo(GalileoDesktopFactory factory, int segmentNumber)
        {
            // Results are cached per segment number, including empty or failed results, so a
            // failed command is not retried for that segment during this extractor's lifetime.
            ServiceInfo info;
            if (serviceInfoCache.TryGetValue(segmentNumber, out info))
            {
                return info;
            }

            info = new ServiceInfo();
            info.SegmentNumber = segmentNumber;

            try
            {
                var lines = factory.SendTerminalCommand("*SVC" + segmentNumber);
                if (lines == null || lines.Count == 0)
                {
                    // An empty reply is cached too, so the command is not resent for this segment.
                    serviceInfoCache[segmentNumber] = info;
                    return info;
                }

                // Lines matching the other-services pattern are buffered for the current leg and
                // written to it only when the next leg starts or the loop ends.
                LegServiceInfo currentLeg = null;
                StringBuilder currentOtherSvc = null;

                foreach (string rawLine in lines)
                {
                    if (string.IsNullOrEmpty(rawLine)) continue;

                    // A segment header closes the previous leg by flushing its buffered services,
                    // then opens a new leg and reads fixed-width columns from the line.
                    if (SvcSegmentHeaderRx.IsMatch(rawLine))
                    {
                        if (currentLeg != null && currentOtherSvc != null)
                        {
                            currentLeg.OtherServices = currentOtherSvc.ToString().Trim();
                        }
                        currentLeg = new LegServiceInfo();
                        // Each length guard makes sure the whole column is present: city pair from
                        // column 14 for 8 characters, equipment from column 22 for 5, and meal
                        // text from column 27 for 31.
                        if (rawLine.Length >= 22) currentLeg.CityPair = SafeSubstring(rawLine, 14, 8).Trim();
                        if (rawLine.Length >= 27) currentLeg.Equipment = SafeSubstring(rawLine, 22, 5).Trim();
                        if (rawLine.Length >= 58)
                        {
                            currentLeg.MealDescription = SafeSubstring(rawLine, 27, 31).Trim();
                            if (!string.IsNullOrEmpty(currentLeg.MealDescription))
                            {
                                // The meal code is the first character of the trimmed meal
                                // description.
                                currentLeg.MealCode = currentLeg.MealDescription.Substring(0, 1);
                            }
                        }
                        currentOtherSvc = new StringBuilder();
                        info.Legs.Add(currentLeg);
                    }
                    else if (SvcLegSectionRx.IsMatch(rawLine))
                    {
                        // A leg-section line is handled the same way as a segment header and also
                        // starts a new leg.
                        if (currentLeg != null && currentOtherSvc != null)
                        {
                            currentLeg.OtherServices = currentOtherSvc.ToString().Trim();
                        }
                        currentLeg = new LegServiceInfo();
                        if (rawLine.Length >= 22) currentLeg.CityPair = SafeSubstring(rawLine, 14, 8).Trim();
                        if (rawLine.Length >= 27) currentLeg.Equipment = SafeSubstring(rawLine, 22, 5).Trim();
                        if (rawLine.Length >= 58)
                        {
                            currentLeg.MealDescription = SafeSubstring(rawLine, 27, 31).Trim();
                            if (!string.IsNullOrEmpty(currentLeg.MealDescription))
                            {
                                currentLeg.MealCode = currentLeg.MealDescription.Substring(0, 1);
                            }
                        }
                        currentOtherSvc = new StringBuilder();
                        info.Legs.Add(currentLeg);
                    }
                    else if (SvcCarbonEmissionRx.IsMatch(rawLine))
                    {
                        // Carbon figures are collected per line at the segment level, separate
                        // from the legs, and the current leg is left untouched.
                        LegCarbonEmission e = new LegCarbonEmission();
                        if (rawLine.Length >= 15) e.CityPair = SafeSubstring(rawLine, 8, 7).Trim();
                        // decimal.TryParse writes zero on failure, so an unreadable figure is
                        // stored as 0 instead of raising an error.
                        if (rawLine.Length >= 33) decimal.TryParse(SafeSubstring(rawLine, 22, 11).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out e.EconomyEmission);
                        if (rawLine.Length >= 55) decimal.TryParse(SafeSubstring(rawLine, 44, 11).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out e.PremiumEmission);
                        info.CarbonEmissions.Add(e);
                    }
                    else if (SvcOtherServicesRx.IsMatch(rawLine) && currentLeg != null)
                    {
                        // Takes up to 41 characters from column 22. Service lines that arrive
                        // before any leg header are ignored by the currentLeg check above.
                        string svcText = SafeSubstring(rawLine, 22, Math.Min(41, rawLine.Length - 22)).Trim();
                        if (!string.IsNullOrEmpty(svcText) && currentOtherSvc != null)
                        {
                            // Several service lines for one leg are joined with single spaces.
                            if (currentOtherSvc.Length > 0) currentOtherSvc.Append(" ");
                            currentOtherSvc.Append(svcText);
                        }
                    }
                }

                // The last leg has no following header to flush it, so its buffered services are
                // written here.
                if (currentLeg != null && currentOtherSvc != null)
                {
                    currentLeg.OtherServices = currentOtherSvc.ToString().Trim();
                }
            }
            catch (Exception ex)
            {
                // Legs and emissions parsed before the failure stay in info, and info is still
                // cached below.
                AddWarning("svcParse", $"*SVC{segmentNumber} failed: {ex.Message}", new { seg = segmentNumber }, ex);
            }

            // The result is cached even when the command failed, so the failure is not retried for
            // this segment.
            serviceInfoCache[segmentNumber] = info;
            return info;
        }

        private JourneyMetrics GetJourneyMetrics(GalileoDesktopFactory factory, int segmentNumber)
        {
            // Sends two commands per segment: TTB gives times per leg and FLS gives distances.
            // Each command has its own try block, so a failure in one still lets the other fill
            // its part.
            JourneyMetrics metrics;
            if (journeyMetricsCache.TryGetValue(segmentNumber, out metrics))
            {
                return metrics;
            }

            metrics = new JourneyMetrics();
            metrics.SegmentNumber = segmentNumber;

            try
            {
                var lines = factory.SendTerminalCommand("TTB" + segmentNumber);
                if (lines != null)
                {
                    foreach (string rawLine in lines)
                    {
                        if (string.IsNullOrEmpty(rawLine)) continue;
                        if (TtbLineRx.IsMatch(rawLine))
                        {
                            LegMetric leg = new LegMetric();
                            // The city pair joins columns 0–3 and 18–22 with no separator between
                            // them.
                            leg.CityPair = SafeSubstring(rawLine, 0, 4).Trim() + SafeSubstring(rawLine, 18, 5).Trim();
                            leg.DeptTerminal = SafeSubstring(rawLine, 9, 5).Trim();
                            leg.DestTerminal = SafeSubstring(rawLine, 30, 3).Trim();

                            string typeToken = SafeSubstring(rawLine, 14, 4).Trim().ToUpperInvariant();
                            // Checks run in order: "I" or a token starting INT is international,
                            // "D" or a token starting DOM is domestic, and any other token is
                            // international only if it contains an I. So "X" and an empty token
                            // both become "D".
                            if (typeToken == "I" || typeToken.StartsWith("INT")) leg.DomesticOrInternational = "I";
                            else if (typeToken == "D" || typeToken.StartsWith("DOM")) leg.DomesticOrInternational = "D";
                            else leg.DomesticOrInternational = typeToken.Contains("I") ? "I" : "D";

                            string hh = SafeSubstring(rawLine, 39, 2).Trim();
                            string mm = SafeSubstring(rawLine, 42, 2).Trim();
                            int fhVal = 0, fmVal = 0;
                            int.TryParse(hh, out fhVal);
                            int.TryParse(mm, out fmVal);
                            // Hours "02" and minutes "15" give 135 minutes; a part that fails to
                            // parse counts as zero.
                            leg.FlyTimeMinutes = (fhVal * 60) + fmVal;

                            string gh = SafeSubstring(rawLine, 45, 2).Trim();
                            string gm = SafeSubstring(rawLine, 48, 2).Trim();
                            int ghVal = 0, gmVal = 0;
                            int.TryParse(gh, out ghVal);
                            int.TryParse(gm, out gmVal);
                            // Ground time is read from columns 45 and 48 and turned into minutes
                            // the same way as flying time.
                            leg.GroundTimeMinutes = (ghVal * 60) + gmVal;

                            metrics.LegMetrics.Add(leg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning("ttbParse", $"TTB{segmentNumber} failed: {ex.Message}", new { seg = segmentNumber }, ex);
            }

            try
            {
                // Distances from every matching FLS line are summed, so lines of 500 and 320 give
                // 820 flown miles.
                var lines = factory.SendTerminalCommand("FLS" + segmentNumber);
                if (lines != null)
                {
                    foreach (string rawLine in lines)
                    {
                        if (string.IsNullOrEmpty(rawLine)) continue;
                        if (FlsLineRx.IsMatch(rawLine))
                        {
                            string distToken = SafeSubstring(rawLine, 7, 7).Trim();
                            int flsMiles = 0;
                            // A distance column that is not an integer is skipped and does not
                            // change the total.
                            if (int.TryParse(distToken, out flsMiles))
                            {
                                metrics.FlownMiles += flsMiles;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning("flsParse", $"FLS{segmentNumber} failed: {ex.Message}", new { seg = segmentNumber }, ex);
            }

            // Metrics are cached even after a failed command, so later calls for this segment
            // return the partial result.
            journeyMetricsCache[segmentNumber] = metrics;
            return metrics;
        }
    }
}
