/*
 * Turns Galileo ticket XML and booking-file data into JSON coupons, per-segment coupon statuses
 * and ticket issue dates, and also builds the remarks and agency JSON and parses *SVC, TTB and FLS
 * terminal screens into cached per-segment records. The ticket XML methods share one path:
 * GetTicketInfoXml loads a passenger's document, GroupTicketSections splits the ValidTicketInfo
 * children into one group per ETicketNum element, FindMatchingTicketSection picks the group whose
 * ticket range covers the wanted number, and FindBookingSegmentForCoupon ties each AirSegInfo to a
 * booking air segment by date, carrier and airports. Errors do not propagate: each method catches
 * exceptions, records them through AddWarning and returns an empty or partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Lorrefen.Frontdesk.Common;
using Lorrefen.TravMis.Common;
using Newtonsoft.Json.Linq;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Lorrefen.Frontdesk.DataLayer
{
    internal partial class PnrExtractor
    {
        /// <summary>
        /// Extract coupon details with complete flight information
        /// </summary>
        private JArray ExtractCouponsFromXml(string ticketNumber, int passengerNumber,
            GalileoDesktopFactory factory)
        {
            // Coupons are added inside the loop, so if an exception is caught partway through, the
            // coupons built so far are still returned.
            JArray coupons = new JArray();

            // Counters for warning context.
            int totalAirSegInfos = 0;
            int sectionsFound = 0;
            // Set only when the method bails out before the loop, and read after the try block to
            // decide whether to raise the couponsEmpty warning.
            string bailReason = null;

            try
            {
                // A null document ends the method with an empty array and no warning, since
                // bailReason is still null.
                XmlDocument xmlDoc = GetTicketInfoXml(factory, passengerNumber);
                if (xmlDoc == null)
                {
                    return coupons;
                }

                // Match the section whose ETicketNum range covers our ticket. This
                // prevents coupon contamination when a passenger has multiple tickets
                // (e.g. REV + NEW on the same PNF) — blindly taking the first AirV
                // would pull every coupon from every ticket that happens to share the
                // first ticket's carrier.
                string numericPart = TicketNumericPart(ticketNumber);
                // The groups are counted only to add context to the warnings.
                // FindMatchingTicketSection regroups the document on its own.
                List<List<System.Xml.XmlNode>> sections = GroupTicketSections(xmlDoc);
                sectionsFound = sections.Count;
                List<System.Xml.XmlNode> targetSection = FindMatchingTicketSection(xmlDoc, numericPart);
                // FindMatchingTicketSection falls back to the first group, so it returns null only
                // when the document has no ETicketNum group at all.
                if (targetSection == null)
                {
                    bailReason = "no ETicketNum section matched (sectionsFound=" + sectionsFound
                        + ", numericPart=" + numericPart + ")";
                    return coupons;
                }

                // Booking-file TKNE lookup — needed because the Travelport XML's
                // CouponNum values don't reliably indicate boundaries (REV tickets
                // emit sequential 1..4 across multiple same-carrier flights, while
                // NEW tickets emit sequential 1..N too). TKNE is the authoritative
                // per-segment coupon assignment from Galileo.
                Dictionary<int, TkneEntry> tkneBySegment = BuildSegmentToTicketMap(passengerNumber);

                // Becomes true once any coupon takes its ticket and coupon number from TKNE. It
                // suppresses the conjunction warning at the end.
                bool sawAnyCouponIndicator = false;
                bool conjunctionFallbackUsed = false;
                // Element 0 of every group is its ETicketNum element, so the carrier code and
                // first ticket number are read from the ticket header, not from a coupon.
                string firstAirV = SelectInner(targetSection[0], "AirV");
                string firstTkNum = SelectInner(targetSection[0], "FirstTkNum");

                // NumberStyles.None accepts digits only, with no sign or whitespace. A value such
                // as "12345 " fails to parse, and ticket numbers are then built from the raw
                // string without adding the boundary count.
                long firstTkNumValue;
                bool hasFirstTkNum = long.TryParse(
                    firstTkNum,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out firstTkNumValue);

                // Track coupon-number progression so we can detect conjunction
                // boundaries when TKNE is missing for one of the legs. TKNE always
                // wins below when present.
                int prevCouponNumber = 0;
                int deltaCounter = 0;
                // A 1-based count of AirSegInfo elements seen. It stands in as the coupon number
                // when CouponNum does not parse.
                int legIndex = 0;
                foreach (System.Xml.XmlNode couponNode in targetSection)
                {
                    // The ETicketNum header and any other non-coupon siblings in the group are
                    // skipped.
                    if (!couponNode.LocalName.Equals("AirSegInfo", StringComparison.OrdinalIgnoreCase))
                        continue;

                    totalAirSegInfos++;
                    legIndex++;
                    string couponNumStr = SelectInner(couponNode, "CouponNum");
                    string couponStatusStr = SelectInner(couponNode, "CouponStatus");
                    string statusStr = SelectInner(couponNode, "Status");
                    string fltNum = SelectInner(couponNode, "FltNum");
                    string airV = SelectInner(couponNode, "AirV");
                    string bic = SelectInner(couponNode, "BIC");
                    string dtStr = SelectInner(couponNode, "Dt");
                    string startTm = SelectInner(couponNode, "StartTm");
                    string startAirp = SelectInner(couponNode, "StartAirp");
                    string endAirp = SelectInner(couponNode, "EndAirp");
                    string allowCnt = SelectInner(couponNode, "AllowCnt");
                    string allowInd = SelectInner(couponNode, "AllowInd");
                    string notValidBeforeDt = SelectInner(couponNode, "NotValidBeforeDt");
                    string notValidAfterDt = SelectInner(couponNode, "NotValidAfterDt");
                    string fic = SelectInner(couponNode, "FIC");

                    int parsedCouponNumber;
                    // For example, an empty or non-numeric CouponNum on the third AirSegInfo gives
                    // coupon number 3.
                    int couponNumber = int.TryParse(couponNumStr, out parsedCouponNumber) ? parsedCouponNumber : legIndex;

                    // Conjunction-boundary delta fallback — only fires when a
                    // coupon number arrives lower than the leg before it, which
                    // is taken as a new ticket boundary. The TKNE branch below
                    // overrides the ticket number if TKNE is available for this
                    // leg, so this is attribution-only when TKNE is missing.
                    if (couponNumber > 0 && couponNumber < prevCouponNumber)
                    {
                        // Trace: CouponNum values 1,2,3,4,1,2 raise deltaCounter to 1 at the fifth
                        // leg. It stays at 1, so the fifth and sixth legs are put on the next
                        // ticket. An equal or higher number never counts as a boundary.
                        deltaCounter++;
                        conjunctionFallbackUsed = true;
                    }
                    prevCouponNumber = couponNumber;

                    // Ticket number per coupon: the section's first ticket number
                    // plus the number of conjunction boundaries seen so far. A TKNE
                    // entry for the matched segment overrides it below.
                    string ticketNum;
                    if (hasFirstTkNum)
                    {
                        // For example, FirstTkNum "1234567890" and AirV "176" with one boundary
                        // seen give "176-1234567891". An empty AirV leaves the number without a
                        // prefix.
                        long computed = firstTkNumValue + deltaCounter;
                        ticketNum = (string.IsNullOrEmpty(firstAirV) ? "" : firstAirV + "-")
                            + computed.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Without a numeric first ticket number the boundary count cannot be
                        // added, so every coupon in the group gets the same header ticket number.
                        ticketNum = (string.IsNullOrEmpty(firstAirV) ? "" : firstAirV + "-")
                            + firstTkNum;
                    }

                    // Match coupon to booking segment up front so downstream
                    // lookups (TKNE fallback) can key off the segment number.
                    AirSegment matchingSegment = FindBookingSegmentForCoupon(
                        dtStr, airV, startAirp, endAirp);

                    // TKNE-sourced per-leg coupon number AND ticket number
                    // ALWAYS win when present.
                    if (matchingSegment != null && tkneBySegment.ContainsKey(matchingSegment.SegmentNumber))
                    {
                        // The TKNE entry replaces both the ticket number and the coupon number,
                        // even when the XML value parsed and no conjunction boundary was seen.
                        TkneEntry tkne = tkneBySegment[matchingSegment.SegmentNumber];
                        ticketNum = tkne.TicketNumber;
                        couponNumber = tkne.CouponNumber;
                        sawAnyCouponIndicator = true;
                    }

                    // Status prefers CouponStatus and falls back to Status. Baggage joins AllowCnt
                    // and AllowInd, so "2" and "PC" give "2PC", and two null values give "". Dates
                    // that are not exactly 8 characters become "".
                    JObject coupon = new JObject
                    {
                        ["coupon_number"] = couponNumber,
                        ["ticket_number"] = ticketNum,
                        ["status"] = !string.IsNullOrEmpty(couponStatusStr) ? couponStatusStr : statusStr,
                        ["segment_number"] = matchingSegment != null ? matchingSegment.SegmentNumber : 0,
                        ["carrier_code"] = airV ?? "",
                        ["carrier_name"] = matchingSegment?.Carrier?.Name ?? "",
                        ["flight_number"] = fltNum ?? "",
                        ["booking_class"] = bic ?? "",
                        ["class_of_service"] = bic ?? "",
                        ["operating_flight_name"] = matchingSegment?.OperatingFlightName ?? "",
                        ["operated_by"] = matchingSegment?.OperatedBy?.Code ?? "",
                        ["segment_status"] = matchingSegment?.SegmentStatusCode ?? "",
                        ["fare_basis"] = fic ?? "",
                        ["baggage"] = (allowCnt + allowInd).Trim(),
                        ["not_valid_before"] = FormatXmlDate(notValidBeforeDt),
                        ["not_valid_after"] = FormatXmlDate(notValidAfterDt),
                        ["departure_date"] = FormatXmlDate(dtStr)
                    };

                    // When a booking segment matched, its times, terminals and location details
                    // are used instead of the XML strings.
                    if (matchingSegment != null)
                    {
                        coupon["journey_start_datetime"] = matchingSegment.StartDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                        coupon["journey_end_datetime"] = matchingSegment.EndDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                        coupon["origin"] = BuildLocation(matchingSegment.Origin, matchingSegment.OriginTerminal ?? "");
                        coupon["destination"] = BuildLocation(matchingSegment.Destination, matchingSegment.DestinationTerminal ?? "");
                    }
                    else
                    {
                        // Lean fallback: still emit origin/destination + date/time so the
                        // UI doesn't render empty cities for cancelled/unmatched segments.
                        coupon["journey_start_datetime"] = JoinDateTime(dtStr, startTm);
                        // No end time can be built from the coupon XML alone, so it is left empty
                        // instead of being guessed.
                        coupon["journey_end_datetime"] = "";
                        coupon["origin"] = BuildLeanLocation(startAirp);
                        coupon["destination"] = BuildLeanLocation(endAirp);
                    }

                    // Coupons keep the order of the AirSegInfo elements in the section, whether or
                    // not TKNE renumbered them.
                    coupons.Add(coupon);
                }

                // Coupon-number drops indicated conjunction boundaries but no TKNE
                // entry backed any coupon, so the ticket attribution may be wrong.
                if (conjunctionFallbackUsed && !sawAnyCouponIndicator)
                {
                    // Raised at most once per call, and only when at least one coupon-number drop
                    // was seen and no coupon in the loop was backed by TKNE.
                    AddWarning("conjunctionFallbackUsed",
                        "Conjunction split inferred from XML CouponNum drops without TKNE backing for pax "
                        + passengerNumber + " ticket " + ticketNumber
                        + " (sectionsFound=" + sectionsFound + ", airSegInfoCount=" + totalAirSegInfos
                        + ") — boundary may be wrong if airline emits sequential CouponNums",
                        new { passengerNumber, ticketNumber, totalAirSegInfos }, null);
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in the try block, including while loading the XML or the TKNE
                // map, ends up here, and the coupons added before the failure are kept.
                AddWarning("couponsXml",
                    "ExtractCouponsFromXml failed for pax " + passengerNumber + " ticket " + ticketNumber + ": " + ex.Message,
                    new { passengerNumber, ticketNumber }, ex);
            }

            // When the method bailed out early the array is always empty, so in practice this
            // fires exactly when no ETicketNum group was found.
            if (coupons.Count == 0 && bailReason != null)
            {
                AddWarning("couponsEmpty",
                    "No coupons emitted for pax " + passengerNumber + " ticket " + ticketNumber
                    + ": " + bailReason + " (airSegInfoCount=" + totalAirSegInfos + ")",
                    new { passengerNumber, ticketNumber, sectionsFound, totalAirSegInfos, bailReason }, null);
            }

            // The result is never null: callers get an empty JArray on a null factory document, on
            // a bail-out or on an exception before the first coupon.
            return coupons;
        }

        /// <summary>
        /// Build segment_number → CouponStatus map across ALL tickets in the TravelData
        /// payload, so coupons of conjunction-split tickets living under another ticket's
        /// section are not dropped. When a segment appears on several tickets, a status
        /// other than EXCH/VOID/RFND replaces an earlier EXCH/VOID/RFND one.
        /// </summary>
        private Dictionary<int, string> BuildCouponStatusBySegmentAllTickets(GalileoDesktopFactory factory)
        {
            // Keys are booking segment numbers and values are raw CouponStatus strings. A segment
            // whose coupon matches no booking segment is never added.
            Dictionary<int, string> map = new Dictionary<int, string>();
            if (factory == null)
                return map;
            System.Collections.ObjectModel.ReadOnlyCollection<Person> passengers = bookingFile.Passengers;
            if (passengers == null)
                return map;
            // Trace for one segment: "EXCH" seen first, then "OPEN" on another ticket, gives
            // "OPEN". A later "VOID" is ignored. Once a status outside this set is stored, nothing
            // replaces it. Matching is case-insensitive.
            HashSet<string> overridingStatuses = new HashSet<string>(
                new[] { "EXCH", "VOID", "RFND" }, StringComparer.OrdinalIgnoreCase);
            foreach (Person pax in passengers)
            {
                // Passengers rejected by IsRealPassenger are skipped, so their ticket XML is never
                // loaded.
                if (!IsRealPassenger(pax))
                    continue;
                // The try is per passenger, so one passenger's failed XML load or parse adds a
                // warning and the loop moves on to the next passenger.
                try
                {
                    XmlDocument xmlDoc = GetTicketInfoXml(factory, pax.PassengerNumber);
                    if (xmlDoc == null)
                        continue;
                    List<List<System.Xml.XmlNode>> sections = GroupTicketSections(xmlDoc);
                    foreach (List<System.Xml.XmlNode> section in sections)
                    {
                        foreach (System.Xml.XmlNode node in section)
                        {
                            if (!node.LocalName.Equals("AirSegInfo", StringComparison.OrdinalIgnoreCase))
                                continue;
                            // Unlike the single-ticket variant, only CouponStatus is used here.
                            // Coupons that carry only a Status value are skipped.
                            string couponStatus = SelectInner(node, "CouponStatus");
                            if (string.IsNullOrEmpty(couponStatus))
                                continue;
                            // Every group in the document is scanned, not only the one matching a
                            // ticket, so coupons filed under another ticket's group still reach
                            // the map.
                            AirSegment bookSeg = FindBookingSegmentForCoupon(
                                SelectInner(node, "Dt"),
                                SelectInner(node, "AirV"),
                                SelectInner(node, "StartAirp"),
                                SelectInner(node, "EndAirp"));
                            if (bookSeg == null)
                                continue;
                            int segNum = bookSeg.SegmentNumber;
                            if (!map.ContainsKey(segNum))
                            {
                                // The first status seen for a segment is stored as is. A later one
                                // replaces it only when the stored value is EXCH, VOID or RFND and
                                // the new one is not.
                                map[segNum] = couponStatus;
                            }
                            else if (overridingStatuses.Contains(map[segNum]) && !overridingStatuses.Contains(couponStatus))
                            {
                                map[segNum] = couponStatus;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AddWarning("couponStatusAll",
                        "BuildCouponStatusBySegmentAllTickets failed for pax " + pax.PassengerNumber + ": " + ex.Message,
                        new { passengerNumber = pax.PassengerNumber }, ex);
                }
            }
            return map;
        }

        /// <summary>
        /// Single-ticket variant: builds a ticket-filtered status map, falling back to
        /// the flown indicator of the booking's air segments.
        /// </summary>
        private Dictionary<int, string> BuildCouponStatusBySegment(string ticketNumber, int passengerNumber,
            GalileoDesktopFactory factory)
        {
            // Segment number → first coupon status string found.
            Dictionary<int, string> map = new Dictionary<int, string>();
            // Unlike the all-tickets variant, only the group for the given ticket is used, with a
            // flown-indicator fallback when that group yields nothing.
            if (factory == null) return map;

            try
            {
                // A null document returns the empty map before the fallback walk, because that
                // walk reads the same document.
                XmlDocument xmlDoc = GetTicketInfoXml(factory, passengerNumber);
                if (xmlDoc == null) return map;

                string numericPart = TicketNumericPart(ticketNumber);
                // Because of the first-group fallback, a ticket number that no range covers still
                // reads statuses from the first group.
                List<System.Xml.XmlNode> targetSection = FindMatchingTicketSection(xmlDoc, numericPart);

                if (targetSection != null)
                {
                    foreach (System.Xml.XmlNode couponNode in targetSection)
                    {
                        if (!couponNode.LocalName.Equals("AirSegInfo", StringComparison.OrdinalIgnoreCase))
                            continue;

                        string couponStatus = SelectInner(couponNode, "CouponStatus");
                        string statusAttr = SelectInner(couponNode, "Status");
                        // CouponStatus wins. Status is used only when CouponStatus is empty.
                        // Coupons with neither are skipped.
                        string statusStr = !string.IsNullOrEmpty(couponStatus) ? couponStatus : statusAttr;

                        if (string.IsNullOrEmpty(statusStr))
                            continue;

                        AirSegment bookSeg = FindBookingSegmentForCoupon(
                            SelectInner(couponNode, "Dt"),
                            SelectInner(couponNode, "AirV"),
                            SelectInner(couponNode, "StartAirp"),
                            SelectInner(couponNode, "EndAirp"));

                        // The first status per booking segment is kept. A later coupon that
                        // matches the same segment does not overwrite it.
                        if (bookSeg != null && !map.ContainsKey(bookSeg.SegmentNumber))
                        {
                            map[bookSeg.SegmentNumber] = statusStr;
                        }
                    }
                }

                // The flown-indicator fallback runs only when no coupon in the group produced a
                // status for a matched segment.
                if (map.Count > 0) return map;

                // Fallback: legacy PNRBFRetrieve/AirSeg/FltFlownInd walk
                System.Xml.XmlNode pnrBfRetrieve = xmlDoc.SelectSingleNode("//PNRBFRetrieve");
                // Only direct element children named AirSeg are read. Their SegNum is used as the
                // key directly, without matching against the booking segments.
                if (pnrBfRetrieve != null)
                {
                    foreach (System.Xml.XmlNode child in pnrBfRetrieve.ChildNodes)
                    {
                        if (child.NodeType != System.Xml.XmlNodeType.Element) continue;
                        if (!"AirSeg".Equals(child.LocalName, StringComparison.OrdinalIgnoreCase)) continue;

                        string segNumStr = SelectInner(child, "SegNum");
                        int segNum;
                        if (!int.TryParse(segNumStr, out segNum)) continue;

                        string fltFlownInd = SelectInner(child, "FltFlownInd");
                        // The comparison is case-insensitive, so "y" counts as flown too. Segments
                        // with any other indicator get no entry, and all values in this branch are
                        // the literal "FLOWN".
                        if ("Y".Equals(fltFlownInd, StringComparison.OrdinalIgnoreCase)
                            && !map.ContainsKey(segNum))
                        {
                            map[segNum] = "FLOWN";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The map is returned as far as it got, so statuses added before the failure
                // survive.
                AddWarning("couponStatusMap",
                    "BuildCouponStatusBySegment failed for pax " + passengerNumber + " ticket " + ticketNumber + ": " + ex.Message,
                    new { passengerNumber, ticketNumber }, ex);
            }

            return map;
        }

        /// <summary>
        /// Extract ticket issue date from raw XML
        /// </summary>
        private string GetTicketIssueDateFromXml(string ticketNumber, int passengerNumber, GalileoDesktopFactory factory)
        {
            // Every failure path returns "", never null, so callers can use the result as a JSON
            // string without checking.
            if (factory == null) return "";

            try
            {
                XmlDocument xmlDoc = GetTicketInfoXml(factory, passengerNumber);
                if (xmlDoc == null) return "";

                string numericPart = TicketNumericPart(ticketNumber);
                List<System.Xml.XmlNode> targetSection = FindMatchingTicketSection(xmlDoc, numericPart);
                // The Count check is defensive: groups from GroupTicketSections always hold at
                // least their ETicketNum element.
                if (targetSection == null || targetSection.Count == 0) return "";
                // The issue date is read from the ETicketNum header of the matched group. With the
                // first-group fallback, a ticket number that no range covers gets the first
                // ticket's date.
                string vndIssueDt = SelectInner(targetSection[0], "VndIssueDt");

                return FormatXmlDate(vndIssueDt);
            }
            catch (Exception ex)
            {
                // The warning is raised before returning "", so an empty result caused by an
                // exception can be told apart from a missing date.
                AddWarning("issueDateXml",
                    "GetTicketIssueDateFromXml failed for pax " + passengerNumber + " ticket " + ticketNumber + ": " + ex.Message,
                    new { passengerNumber, ticketNumber }, ex);
                return "";
            }
        }

        /// <summary>
        /// Walks the children of <c>ValidTicketInfo</c>, opening a new group at every
        /// <c>ETicketNum</c> element and collecting every sibling that follows (up to the
        /// next <c>ETicketNum</c>) into that group. Returns an empty list if the
        /// <c>ValidTicketInfo</c> root cannot be located.
        /// </summary>
        private static List<List<System.Xml.XmlNode>> GroupTicketSections(XmlDocument doc)
        {
            // A null document and a document without ValidTicketInfo both give an empty list,
            // which callers treat as finding no tickets.
            List<List<System.Xml.XmlNode>> sections = new List<List<System.Xml.XmlNode>>();
            if (doc == null) return sections;
            // The "//" path finds the first ValidTicketInfo anywhere in the document. Only its
            // direct children are grouped.
            System.Xml.XmlNode root = doc.SelectSingleNode("//ValidTicketInfo");
            if (root == null) return sections;

            List<System.Xml.XmlNode> current = null;
            // Trace: children [X, ETicketNum A, AirSegInfo, AirSegInfo, ETicketNum B, AirSegInfo]
            // give [[A, seg, seg], [B, seg]]. X comes before any ETicketNum and is dropped.
            foreach (System.Xml.XmlNode child in root.ChildNodes)
            {
                // Text, whitespace and comment nodes are skipped, so they never become part of a
                // group.
                if (child.NodeType != System.Xml.XmlNodeType.Element) continue;
                // Each group is added to the result as soon as it is opened and is then filled
                // through the shared current reference. This ensures element 0 of every group is
                // an ETicketNum.
                if ("ETicketNum".Equals(child.LocalName, StringComparison.OrdinalIgnoreCase))
                {
                    current = new List<System.Xml.XmlNode>();
                    current.Add(child);
                    sections.Add(current);
                }
                else if (current != null)
                {
                    current.Add(child);
                }
            }
            return sections;
        }

        /// <summary>
        /// Picks the <c>ETicketNum/FirstTkNum</c> section whose numeric range (between
        /// <c>FirstTkNum</c> and the expanded <c>LastTkNum</c>) contains the requested
        /// ticket. Prevents cross-section contamination when a passenger holds multiple
        /// tickets (e.g. REV + NEW on the same PNF) — the caller no longer has to trust
        /// the blind first <c>AirV</c> for coupon attribution.
        /// </summary>
        private static List<System.Xml.XmlNode> FindMatchingTicketSection(XmlDocument doc, string numericPart)
        {
            // Groups are tested in document order and the first one whose range contains the
            // number wins, so overlapping ranges resolve to the earlier group.
            List<List<System.Xml.XmlNode>> sections = GroupTicketSections(doc);
            foreach (List<System.Xml.XmlNode> section in sections)
            {
                // FirstTkNum and LastTkNum are read from the group's ETicketNum header, so coupon
                // elements play no part in choosing the group.
                System.Xml.XmlNode eticket = section[0];
                string firstTkNum = SelectInner(eticket, "FirstTkNum");
                string lastTkNum = SelectInner(eticket, "LastTkNum");
                // An empty numericPart never matches any range, so it always falls through to the
                // first group.
                if (IsInTicketRange(numericPart, firstTkNum, lastTkNum))
                {
                    return section;
                }
            }

            // Safety fallback: return the first section so downstream coverage doesn't
            // collapse to zero on a malformed/partial XML response.
            return sections.Count > 0 ? sections[0] : null;
        }

        /// <summary>
        /// Returns the first child of <paramref name="section"/> whose local name matches
        /// (case-insensitive), or <c>null</c> if no such sibling exists.
        /// </summary>
        private static System.Xml.XmlNode FindSiblingInSection(List<System.Xml.XmlNode> section, string name)
        {
            // A null section or an empty name returns null instead of throwing. A null entry in
            // the list is skipped.
            if (section == null || string.IsNullOrEmpty(name)) return null;
            foreach (System.Xml.XmlNode n in section)
            {
                if (n != null && name.Equals(n.LocalName, StringComparison.OrdinalIgnoreCase))
                    return n;
            }
            return null;
        }

        /// <summary>
        /// Reports whether a ticket number lies in the range from FirstTkNum to LastTkNum, after
        /// LastTkNum has been expanded to full length. Text equality is checked first, and then
        /// numbers are compared when all three values parse.
        /// </summary>
        private static bool IsInTicketRange(string numericPart, string firstTkNum, string lastTkNum)
        {
            // Without a first ticket number there is no range, so the answer is always false, even
            // if LastTkNum is present.
            if (string.IsNullOrEmpty(numericPart) || string.IsNullOrEmpty(firstTkNum)) return false;
            // A ticket equal to FirstTkNum matches even when LastTkNum is missing. This covers
            // single-ticket sections.
            if (numericPart.Equals(firstTkNum, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrEmpty(lastTkNum)) return false;

            // For example, first "1234567890" and last "93" expand to "1234567893", so ticket
            // "1234567892" falls in 1234567890..1234567893 and the method returns true.
            string expandedLast = ExpandLastTkNum(firstTkNum, lastTkNum);
            if (numericPart.Equals(expandedLast, StringComparison.OrdinalIgnoreCase)) return true;

            long firstVal, lastVal, numVal;
            // NumberStyles.None accepts digits only. A value with a sign, spaces or other
            // characters fails to parse, and the method returns false unless an exact text match
            // was found above.
            if (long.TryParse(firstTkNum, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out firstVal)
                && long.TryParse(expandedLast, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out lastVal)
                && long.TryParse(numericPart, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out numVal))
            {
                // A range whose expanded end is below its start matches nothing beyond the exact
                // text matches already checked.
                if (lastVal < firstVal) return false;
                return numVal >= firstVal && numVal <= lastVal;
            }
            return false;
        }

        private AirSegment FindBookingSegmentForCoupon(string dt, string airV, string startAirp, string endAirp)
        {
            // The first booking segment that matches all four fields wins, so two segments with
            // the same date, carrier and airports always resolve to the earlier one.
            if (bookingFile.AirSegments == null)
                return null;

            foreach (AirSegment segment in bookingFile.AirSegments)
            {
                // The XML date is compared as an exact ordinal string against the segment's start
                // date formatted as yyyyMMdd in the invariant culture, so any other date format
                // never matches.
                string segDate = segment.StartDateTime.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                string airline = segment.Carrier != null ? (segment.Carrier.Code ?? "") : "";
                string origin = segment.Origin != null ? (segment.Origin.Code ?? "") : "";
                string dest = segment.Destination != null ? (segment.Destination.Code ?? "") : "";

                // A segment's missing carrier or airport codes become "", and string.Equals
                // returns false when the XML value is null, so a null value on either side never
                // produces a match.
                if (dt == segDate
                    && airline.Equals(airV, StringComparison.OrdinalIgnoreCase)
                    && origin.Equals(startAirp, StringComparison.OrdinalIgnoreCase)
                    && dest.Equals(endAirp, StringComparison.OrdinalIgnoreCase))
                {
                    return segment;
                }
            }

            return null;
        }

        /// <summary>
        /// Extract the ticket number after the airline prefix hyphen, if any.
        /// E.g. "176-1234567890" -> "1234567890"
        /// </summary>
        private static string TicketNumericPart(string ticketNumber)
        {
            // Null and empty input both give "", which makes IsInTicketRange return false for
            // every range.
            if (string.IsNullOrEmpty(ticketNumber)) return "";
            // Only the first hyphen is used. "176-123-4" gives "123-4", and a number without a
            // hyphen is returned unchanged.
            int hyphenIdx = ticketNumber.IndexOf('-');
            if (hyphenIdx >= 0)
            {
                return ticketNumber.Substring(hyphenIdx + 1);
            }
            return ticketNumber;
        }

        /// <summary>
        /// Expand a truncated last ticket number.
        /// E.g. firstTkNum="1234567890", lastTkNum="93"
        /// -> "1234567893" (prefix from first + last suffix)
        /// </summary>
        private static string ExpandLastTkNum(string firstTkNum, string lastTkNum)
        {
            if (string.IsNullOrEmpty(firstTkNum) || string.IsNullOrEmpty(lastTkNum))
                return lastTkNum ?? "";
            // A last number as long as or longer than the first is treated as already complete and
            // is returned unchanged.
            if (lastTkNum.Length >= firstTkNum.Length)
                return lastTkNum;
            // The leading digits of FirstTkNum fill in what LastTkNum leaves out. A last value of
            // "3" against a ten-digit first keeps nine digits of the first and swaps only the
            // final one.
            return firstTkNum.Substring(0, firstTkNum.Length - lastTkNum.Length) + lastTkNum;
        }

        /// <summary>
        /// Format YYYYMMDD to YYYY-MM-DD
        /// </summary>
        private static string FormatXmlDate(string yyyymmdd)
        {
            // Only the length is checked, not whether the characters are digits. Any 8-character
            // string is split 4-2-2 with hyphens, and anything else becomes "".
            if (string.IsNullOrEmpty(yyyymmdd) || yyyymmdd.Length != 8)
                return "";
            // The output has the form YYYY-MM-DD, matching the date part of the
            // yyyy-MM-ddTHH:mm:ss strings written for matched segments.
            return yyyymmdd.Substring(0, 4) + "-" + yyyymmdd.Substring(4, 2) + "-" + yyyymmdd.Substring(6, 2);
        }

        /// <summary>
        /// Combine YYYYMMDD + HHMM into "YYYY-MM-DDTHH:mm:00" for lean-fallback coupons
        /// when the matching booking segment is missing (e.g. cancelled legs).
        /// </summary>
        private static string JoinDateTime(string dt, string hhmm)
        {
            // A date that FormatXmlDate rejects makes the whole result "", even when a valid time
            // is present.
            string date = FormatXmlDate(dt);
            if (string.IsNullOrEmpty(date)) return "";
            // A missing or short time still gives a usable timestamp at midnight instead of an
            // empty string.
            if (string.IsNullOrEmpty(hhmm) || hhmm.Length < 4) return date + "T00:00:00";
            // Only the first four characters are used: "0930" gives "T09:30:00", and seconds are
            // always "00".
            return date + "T" + hhmm.Substring(0, 2) + ":" + hhmm.Substring(2, 2) + ":00";
        }

        /// <summary>
        /// Lean location JSON for fallback coupons — airport code only, terminal
        /// not available in XML so left empty.
        /// </summary>
        private static JObject BuildLeanLocation(string code)
        {
            // The fields match those of the full location built for matched segments, so consumers
            // see the same shape, with is_airport always true and all the name fields empty.
            return new JObject
            {
                ["code"] = code ?? "",
                ["city_name"] = "",
                ["airport_name"] = "",
                ["country_code"] = "",
                ["country_name"] = "",
                ["is_airport"] = true,
                ["terminal"] = ""
            };
        }

        /// <summary>
        /// Extract remarks
        /// </summary>
        private JObject ExtractRemarks()
        {
            // Both arrays are always present in the result, empty when the booking has no remarks,
            // and remark texts keep booking-file order.
            JObject remarks = new JObject();

            JArray unassociated = new JArray();
            JArray itinerary = new JArray();

            System.Collections.ObjectModel.ReadOnlyCollection<BookingFileRemark> rems = bookingFile.ItineraryRemarks;
            if (rems != null)
            {
                foreach (BookingFileRemark remark in rems)
                {
                    string text = remark.Text ?? "";
                    // A segment number of null or 0 marks a general remark. Any other value files
                    // the text under itinerary, and the segment number itself is not written out.
                    if (remark.SegmentNumber == null || remark.SegmentNumber == 0)
                        unassociated.Add(text);
                    else
                        itinerary.Add(text);
                }
            }

            remarks["unassociated"] = unassociated;
            remarks["itinerary"] = itinerary;

            return remarks;
        }

        /// <summary>
        /// Extract agency information
        /// </summary>
        private JObject ExtractAgency()
        {
            // Each null agency value from utils becomes "", so every key is always present as a
            // string.
            return new JObject
            {
                ["name"] = utils.AgencyName ?? "",
                ["pcc"] = utils.AgencyPCC ?? "",
                ["address"] = utils.AgencyAddress ?? "",
                ["city"] = utils.AgencyCity ?? "",
                ["country"] = utils.AgencyCountry ?? "",
                ["iata_number"] = utils.AgencyNumber ?? "",
                ["agent_id"] = utils.AgentId ?? "",
                ["agent_initials"] = utils.AgentInitials ?? ""
            };
        }

        // ---------------------------------------------------------------
        // Live Galileo terminal extraction (*SVC{n}, TTB, FLS)
        // ---------------------------------------------------------------

        /// <summary>
        /// Sends *SVC{n} command and parses per-leg meal/equipment/other services.
        /// Results cached per segment number. Non-fatal on error.
        /// </summary>
        private ServiceInfo GetSegmentServiceInfo(GalileoDesktopFactory factory, int segmentNumber)
        {
            // Results are cached per segment number. Later calls for the same segment return the
            // stored object, including an empty one stored after a failure, without resending
            // *SVC.
            ServiceInfo cached;
            if (serviceInfoCache.TryGetValue(segmentNumber, out cached))
                return cached;

            ServiceInfo info = new ServiceInfo();
            info.SegmentNumber = segmentNumber;

            try
            {
                System.Collections.ObjectModel.ReadOnlyCollection<string> lines =
                    factory.SendTerminalCommand("*SVC" + segmentNumber);

                // An empty reply is cached too, so the command is not sent again for this segment.
                if (lines == null || lines.Count == 0)
                {
                    serviceInfoCache[segmentNumber] = info;
                    return info;
                }

                // The two variables form one piece of state: other-service text builds up in
                // otherServicesBuilder and is copied to currentLeg when the next leg starts or the
                // lines run out.
                LegServiceInfo currentLeg = null;
                System.Text.StringBuilder otherServicesBuilder = null;

                // The patterns are tried in a fixed order: segment header, leg section, carbon
                // emission, then other services. A line that matches several is handled by the
                // first match only.
                foreach (string line in lines)
                {
                    if (string.IsNullOrEmpty(line)) continue;

                    // Header lines are fixed-column: the city pair is at columns 14-21, the
                    // equipment at 22-26 and the meal description at 27-57. The meal code is the
                    // first character of the trimmed description.
                    Match headerMatch = SvcSegmentHeaderRx.Match(line);
                    if (headerMatch.Success)
                    {
                        // The finished leg's collected services are saved before a new leg
                        // replaces currentLeg, otherwise that text would be lost.
                        if (currentLeg != null && otherServicesBuilder != null)
                            currentLeg.OtherServices = otherServicesBuilder.ToString().Trim();
                        currentLeg = new LegServiceInfo();

                        // Each field is read only when the line reaches its end column, so a short
                        // line leaves the later fields unset.
                        if (line.Length >= 22)
                            currentLeg.CityPair = SafeSubstring(line, 14, 8).Trim();
                        if (line.Length >= 27)
                            currentLeg.Equipment = SafeSubstring(line, 22, 5).Trim();
                        if (line.Length >= 58)
                        {
                            // The meal code is taken only when the trimmed description is not
                            // empty, because Substring(0, 1) would throw on an empty string.
                            currentLeg.MealDescription = SafeSubstring(line, 27, 31).Trim();
                            if (!string.IsNullOrEmpty(currentLeg.MealDescription))
                                currentLeg.MealCode = currentLeg.MealDescription.Substring(0, 1);
                        }

                        otherServicesBuilder = new System.Text.StringBuilder();
                        info.Legs.Add(currentLeg);
                        continue;
                    }

                    // Leg-section lines use the same columns and flushing as header lines. Each
                    // one also starts a new leg.
                    Match trip = SvcLegSectionRx.Match(line);
                    if (trip.Success)
                    {
                        if (currentLeg != null && otherServicesBuilder != null)
                            currentLeg.OtherServices = otherServicesBuilder.ToString().Trim();
                        currentLeg = new LegServiceInfo();

                        if (line.Length >= 22)
                            currentLeg.CityPair = SafeSubstring(line, 14, 8).Trim();
                        if (line.Length >= 27)
                            currentLeg.Equipment = SafeSubstring(line, 22, 5).Trim();
                        if (line.Length >= 58)
                        {
                            currentLeg.MealDescription = SafeSubstring(line, 27, 31).Trim();
                            if (!string.IsNullOrEmpty(currentLeg.MealDescription))
                                currentLeg.MealCode = currentLeg.MealDescription.Substring(0, 1);
                        }

                        otherServicesBuilder = new System.Text.StringBuilder();
                        info.Legs.Add(currentLeg);
                        continue;
                    }

                    // Carbon lines are not tied to the current leg. Each adds a separate entry
                    // with the city pair at columns 8-14 and economy and premium figures at
                    // columns 22-32 and 44-54.
                    Match carbonMatch = SvcCarbonEmissionRx.Match(line);
                    if (carbonMatch.Success)
                    {
                        LegCarbonEmission emission = new LegCarbonEmission();
                        if (line.Length >= 15)
                            emission.CityPair = SafeSubstring(line, 8, 7).Trim();
                        if (line.Length >= 33)
                        {
                            // The TryParse results are ignored. A figure that does not parse
                            // leaves the field at 0, since TryParse writes the default value on
                            // failure.
                            decimal.TryParse(SafeSubstring(line, 22, 11).Trim(),
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out emission.EconomyEmission);
                        }
                        if (line.Length >= 55)
                        {
                            decimal.TryParse(SafeSubstring(line, 44, 11).Trim(),
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out emission.PremiumEmission);
                        }
                        // An emission entry is added even when the line is too short for either
                        // figure, and then it holds only the city pair, or nothing.
                        info.CarbonEmissions.Add(emission);
                        continue;
                    }

                    // Other-service lines that come before any leg are dropped, because currentLeg
                    // is still null.
                    Match otherSvc = SvcOtherServicesRx.Match(line);
                    if (otherSvc.Success && currentLeg != null)
                    {
                        // Text from column 22 onward, at most 41 characters, is appended with
                        // single spaces between lines.
                        string svcText = SafeSubstring(line, 22, Math.Min(41, line.Length - 22)).Trim();
                        if (!string.IsNullOrEmpty(svcText) && otherServicesBuilder != null)
                        {
                            if (otherServicesBuilder.Length > 0) otherServicesBuilder.Append(" ");
                            otherServicesBuilder.Append(svcText);
                        }
                        continue;
                    }
                }

                // The last leg has no following header to trigger a flush, so its collected
                // services are saved here.
                if (currentLeg != null && otherServicesBuilder != null)
                    currentLeg.OtherServices = otherServicesBuilder.ToString().Trim();
            }
            catch (Exception ex)
            {
                AddWarning("svcParse",
                    "*SVC" + segmentNumber + " failed: " + ex.Message,
                    new { segmentNumber }, ex);
            }

            // Reached on both success and failure, so the cache always holds an entry for this
            // segment after the first call.
            serviceInfoCache[segmentNumber] = info;
            return info;
        }

        /// <summary>
        /// Sends TTB{n} and FLS{n} commands to parse leg-level metrics and flown miles.
        /// Results cached per segment number. Non-fatal on error.
        /// </summary>
        private JourneyMetrics GetJourneyMetrics(GalileoDesktopFactory factory, int segmentNumber)
        {
            // Cached per segment number like the service data. TTB and FLS are sent only on the
            // first call for a segment, even if that call failed.
            JourneyMetrics cached;
            if (journeyMetricsCache.TryGetValue(segmentNumber, out cached))
                return cached;

            JourneyMetrics metrics = new JourneyMetrics();
            metrics.SegmentNumber = segmentNumber;

            try
            {
                // TTB and FLS each have their own try block, so a TTB failure still lets FLS add
                // flown miles, and the reverse.
                System.Collections.ObjectModel.ReadOnlyCollection<string> ttbLines =
                    factory.SendTerminalCommand("TTB" + segmentNumber);

                if (ttbLines != null)
                {
                    foreach (string line in ttbLines)
                    {
                        if (string.IsNullOrEmpty(line)) continue;
                        // Only lines matching TtbLineRx are parsed. All other lines are ignored
                        // without a warning.
                        if (!TtbLineRx.IsMatch(line)) continue;

                        LegMetric leg = new LegMetric();
                        // The city pair joins columns 0-3 and 18-22, each trimmed. The departure
                        // terminal is at columns 9-13 and the arrival terminal at 30-32.
                        leg.CityPair = SafeSubstring(line, 0, 4).Trim() + SafeSubstring(line, 18, 5).Trim();
                        leg.DeptTerminal = SafeSubstring(line, 9, 5).Trim();
                        leg.DestTerminal = SafeSubstring(line, 30, 3).Trim();

                        // Trace: "INTL" gives "I", "DOM" gives "D", "XI" gives "I" because it
                        // contains I, and an empty field gives "D".
                        string dInd = SafeSubstring(line, 14, 4).Trim().ToUpperInvariant();
                        if (dInd == "I" || dInd.StartsWith("INT"))
                            leg.DomesticOrInternational = "I";
                        else if (dInd == "D" || dInd.StartsWith("DOM"))
                            leg.DomesticOrInternational = "D";
                        else
                            leg.DomesticOrInternational = dInd.Contains("I") ? "I" : "D";

                        // Fly time has hours at columns 39-40 and minutes at 42-43. Ground time
                        // uses columns 45-46 and 48-49.
                        string hVal = SafeSubstring(line, 39, 2).Trim();
                        string mVal = SafeSubstring(line, 42, 2).Trim();
                        int fH = 0, fM = 0;
                        int.TryParse(hVal, out fH);
                        int.TryParse(mVal, out fM);
                        // For example, "02" and "35" give 155 minutes. A part that does not parse
                        // counts as 0, because TryParse writes 0 on failure.
                        leg.FlyTimeMinutes = fH * 60 + fM;

                        string gH = SafeSubstring(line, 45, 2).Trim();
                        string gM = SafeSubstring(line, 48, 2).Trim();
                        int gHVal = 0, gMVal = 0;
                        int.TryParse(gH, out gHVal);
                        int.TryParse(gM, out gMVal);
                        leg.GroundTimeMinutes = gHVal * 60 + gMVal;

                        metrics.LegMetrics.Add(leg);
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning("ttbParse",
                    "TTB" + segmentNumber + " failed: " + ex.Message,
                    new { segmentNumber }, ex);
            }

            // Flown miles start from the value the new JourneyMetrics holds and are summed over
            // every FLS line that matches.
            try
            {
                System.Collections.ObjectModel.ReadOnlyCollection<string> flsLines =
                    factory.SendTerminalCommand("FLS" + segmentNumber);

                if (flsLines != null)
                {
                    foreach (string line in flsLines)
                    {
                        if (string.IsNullOrEmpty(line)) continue;
                        if (!FlsLineRx.IsMatch(line)) continue;

                        // The miles come from columns 7-13. A value that does not parse adds
                        // nothing, so non-numeric lines cannot stop the total.
                        string milesStr = SafeSubstring(line, 7, 7).Trim();
                        int miles = 0;
                        if (int.TryParse(milesStr, out miles))
                            metrics.FlownMiles += miles;
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning("flsParse",
                    "FLS" + segmentNumber + " failed: " + ex.Message,
                    new { segmentNumber }, ex);
            }

            // The metrics are cached even when one or both commands failed, holding whatever was
            // parsed before the failure.
            journeyMetricsCache[segmentNumber] = metrics;
            return metrics;
        }
    }
}
