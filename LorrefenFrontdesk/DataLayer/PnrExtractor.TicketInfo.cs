using Lorrefen.TravMis.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Lorrefen.Frontdesk.DataLayer
{
    // Extracts verified PNR data from the Universe desktop object model.
    // Every value either comes back from a real desktop property read OR is an
    // explicit placeholder. Nothing is synthesised.
    internal partial class PnrExtractor
    {
        private static readonly Regex SvcSegmentHeaderRx = new Regex("^[0-9 ]+\\s[A-Z0-9]{2}\\s[0-9 ]{4}\\s{2}.\\s[A-Z]{6}\\s{2}[A-Z0-9]{3}\\s{2}.{31}[0-9 ]+:[0-9 ]+", RegexOptions.Compiled);
        private static readonly Regex SvcOtherServicesRx = new Regex("^\\s{22}.{41}", RegexOptions.Compiled);
        private static readonly Regex SvcLegSectionRx = new Regex("^\\s{14}[A-Z0-9]{6}\\s{2}[A-Z0-9]{3}\\s{2}.{31}[0-9 ]+:[0-9 ]+", RegexOptions.Compiled);
        private static readonly Regex SvcCarbonEmissionRx = new Regex("^\\s{4}(CO2)\\s{1}[A-Z0-9]{6}\\s{1}(ECONOMY)\\s[0-9 ]{7}(.)[0-9]{2}\\s(KG)\\s(PREMIUM)\\s[0-9 ]{7}(.)[0-9]{2}\\s(KG)\\s{5}", RegexOptions.Compiled);
        private static readonly Regex TtbLineRx = new Regex("^\\s[a-zA-Z]{3}\\s\\d{4}[A-Z0-9 ]{11}[a-zA-Z]{3}\\s\\d{4}.{35}", RegexOptions.Compiled);
        private static readonly Regex FlsLineRx = new Regex("^[a-zA-Z0-9]{6}\\s[0-9 ]{7}\\s.{2}\\s{46}", RegexOptions.Compiled);

        private static readonly object ticketInfoTxnLock = new object();
        private static string probedDflDirs = "";
        private static string probedTicketInfoCatalog = "";
        private static readonly object etrTxnLock = new object();

        // Recovers ALL ETickets on a divided PNR when the all-tickets
        // TicketInfoDisplay response came back empty. Each TKNE ticket number is
        // retrieved individually and the ticket sections are merged into an
        // XmlDocument shaped like the TicketInfoDisplay response
        // (<ValidTicketInfo> wrapping <ETicketNum>).
        private XmlDocument TryRecoverDividedTickets(GalileoDesktopFactory factory, int passengerNumber)
        {
            try
            {
                // Source list = TKNE entries on the raw PNR (BookingFile).
                List<string> ticketNumbers = new List<string>();
                foreach (KeyValuePair<int, TkneEntry> entry in BuildSegmentToTicketMap(passengerNumber).OrderBy(kv => kv.Key))
                {
                    string normalised = NormaliseTicketNumber(entry.Value.TicketNumber);
                    if (!string.IsNullOrEmpty(normalised) && !ticketNumbers.Contains(normalised))
                    {
                        ticketNumbers.Add(normalised);
                    }
                }

                if (ticketNumbers.Count == 0)
                {
                    AddWarning(
                        "ticketXmlDivided",
                        "No TKNE ticket numbers for pax " + passengerNumber + " — nothing to retrieve by number.",
                        new { passengerNumber, reason = "noTkne" });
                    return null;
                }

                string retrievalTransactionName = ResolveETicketRetrievalTransaction();
                if (retrievalTransactionName == null)
                {
                    AddWarning(
                        "ticketXmlDivided",
                        "TKNE names " + ticketNumbers.Count + " ticket(s) for pax " + passengerNumber
                        + " but no ETicketRetrieval_*.dfl is installed — cannot retrieve by number.",
                        new { passengerNumber, reason = "txnMissing", tickets = string.Join(",", ticketNumbers) });
                    return null;
                }

                XmlDocument merged = new XmlDocument();
                XmlElement root = merged.CreateElement("Divided");
                merged.AppendChild(root);
                XmlElement validTicketInfo = merged.CreateElement("ValidTicketInfo");
                root.AppendChild(validTicketInfo);

                int recoveredCount = 0;
                HashSet<string> seenTickets = new HashSet<string>(StringComparer.Ordinal);
                foreach (string ticketNumber in ticketNumbers)
                {
                    string request =
                        "<" + retrievalTransactionName + ">"
                        + "<PNRBFRetrieveMods><CurrentPNR/><RequiredData>"
                        + "<PNRDataIDAry><PNRDataID>I</PNRDataID></PNRDataIDAry>"
                        + "</RequiredData></PNRBFRetrieveMods>"
                        + "<EticketRetrievalMods><TicketNumber><TktNum>" + ticketNumber + "</TktNum></TicketNumber></EticketRetrievalMods>"
                        + "</" + retrievalTransactionName + ">";

                    XmlDocument requestDoc = new XmlDocument();
                    requestDoc.LoadXml(request);
                    IXPathNavigable response = null;
                    try
                    {
                        response = factory.SendNativeXmlRequest(requestDoc);
                    }
                    catch (Exception ex)
                    {
                        AddWarning(
                            "ticketXmlDivided",
                            retrievalTransactionName + " failed for ticket " + ticketNumber + " pax " + passengerNumber + ": " + ex.Message,
                            new { passengerNumber = passengerNumber, ticketNumber, reason = "sendFailed" },
                            ex);
                        continue;
                    }

                    if (response == null)
                    {
                        AddWarning(
                            "ticketXmlDivided",
                            retrievalTransactionName + " returned null for ticket " + ticketNumber + " pax " + passengerNumber,
                            new { passengerNumber = passengerNumber, ticketNumber, reason = "sendNullResponse" });
                        continue;
                    }

                    XmlDocument responseDoc = new XmlDocument();
                    responseDoc.LoadXml(response.CreateNavigator().OuterXml);

                    // Collect the parents of every ETicketNum node in the response.
                    // Local-name match keeps us agnostic to namespace.
                    List<XmlNode> ticketAncestors = new List<XmlNode>();
                    foreach (XmlNode eticket in responseDoc.SelectNodes("//*[local-name()='ETicketNum']"))
                    {
                        if (eticket.ParentNode != null && !ticketAncestors.Contains(eticket.ParentNode))
                        {
                            ticketAncestors.Add(eticket.ParentNode);
                        }
                    }

                    int etickenSeenInResponse = 0;
                    foreach (XmlNode portion in ticketAncestors)
                    {
                        bool keepThisPortion = false;
                        foreach (XmlNode child in portion.ChildNodes)
                        {
                            if (child.NodeType != XmlNodeType.Element)
                            {
                                continue;
                            }

                            if ("ETicketNum".Equals(child.LocalName, StringComparison.OrdinalIgnoreCase))
                            {
                                etickenSeenInResponse++;
                                // Dedupe ticket sections by airline + first ticket number.
                                string dedupeKey = NormaliseTicketNumber(SelectInner(child, "AirV") + SelectInner(child, "FirstTkNum"));
                                keepThisPortion = dedupeKey.Length == 0 || seenTickets.Add(dedupeKey);
                                if (!keepThisPortion)
                                {
                                    continue;
                                }
                                recoveredCount++;
                            }

                            if (keepThisPortion)
                            {
                                validTicketInfo.AppendChild(merged.ImportNode(child, true));
                            }
                        }
                    }

                    if (etickenSeenInResponse == 0)
                    {
                        string errText = SelectInner(responseDoc.DocumentElement, "Err");
                        AddWarning(
                            "ticketXmlDivided",
                            retrievalTransactionName + " for ticket " + ticketNumber
                            + " pax " + passengerNumber + " carried no ETicketNum section"
                            + (errText.Length > 0 ? " (host: " + errText + ")" : "") + ".",
                            new { passengerNumber = passengerNumber, ticketNumber, reason = "noSections", hostError = errText, responseLen = responseDoc.OuterXml.Length, responseHead = responseDoc.OuterXml.Substring(0, Math.Min(400, responseDoc.OuterXml.Length)) });
                    }
                }

                if (recoveredCount == 0)
                {
                    return null;
                }

                AddWarning(
                    "ticketXmlDivided",
                    "Recovered " + recoveredCount + " ticket section(s) for pax " + passengerNumber
                    + " by ticket number via " + retrievalTransactionName + " (divided PNR; BookingFileIsSplit=" + SafeIsSplit(bookingFile) + ").",
                    new { passengerNumber = passengerNumber, reason = "recovered", recoveredCount = recoveredCount, tickets = string.Join(",", ticketNumbers) });
                return merged;
            }
            catch (Exception ex)
            {
                AddWarning(
                    "ticketXmlDivided",
                    "TryRecoverDividedTickets failed for pax " + passengerNumber + ": " + ex.Message,
                    new { passengerNumber = passengerNumber, reason = "exception" },
                    ex);
                return null;
            }
        }

        // Send a raw ticket-info request via
        // `GalileoDesktopFactory.SendNativeXmlRequest` and cache the
        // response per passenger - one round-trip per passenger covers
        // every segment lookup. Returning null is a clean "host did not
        // respond" signal.
        private XmlDocument GetTicketInfoXml(GalileoDesktopFactory factory, int passengerNumber)
        {
            if (ticketInfoCache.ContainsKey(passengerNumber))
            {
                return ticketInfoCache[passengerNumber];
            }

            try
            {
                string txn = ResolveTicketInfoTransaction();
                if (txn == null)
                {
                    AddWarning(
                        "ticketXml",
                        "TicketInfoDisplay disabled (dflMissing) for pax " + passengerNumber
                        + ": no TicketInfoDisplay_*.dfl found in " + probedDflDirs,
                        new { passengerNumber = passengerNumber, reason = "dflMissing", probedDflDirs = probedDflDirs });
                    ticketInfoCache[passengerNumber] = null;
                    return null;
                }

                StringBuilder builder = new StringBuilder();
                builder.Append("<").Append(txn).Append(">");
                builder.Append("<PNRBFRetrieveMods><CurrentPNR/><RequiredData>");
                builder.Append("<PNRDataIDAry><PNRDataID>I</PNRDataID></PNRDataIDAry>");
                builder.Append("</RequiredData></PNRBFRetrieveMods>");
                builder.Append("<ValidTicketInfoMods><AssocPsgrs><PsgrAry><Psgr><AbsNameNum>");
                builder.Append(passengerNumber.ToString());
                builder.Append("</AbsNameNum></Psgr></PsgrAry></AssocPsgrs>");
                builder.Append("<TicketTypeMod><TicketType>A</TicketType></TicketTypeMod>");
                builder.Append("<ETKTRetrieval><BaggDisclosureInd>Y</BaggDisclosureInd></ETKTRetrieval>");
                builder.Append("</ValidTicketInfoMods></").Append(txn).Append(">");

                XmlDocument request = new XmlDocument();
                request.LoadXml(builder.ToString());
                IXPathNavigable response = factory.SendNativeXmlRequest(request);
                if (response == null)
                {
                    AddWarning(
                        "ticketXml",
                        "TicketInfoDisplay disabled (sendNullResponse) for pax " + passengerNumber
                        + ": factory.SendNativeXmlRequest returned null",
                        new { passengerNumber = passengerNumber, reason = "sendNullResponse" });
                    ticketInfoCache[passengerNumber] = null;
                    return null;
                }

                XmlDocument responseDoc = new XmlDocument();
                responseDoc.LoadXml(response.CreateNavigator().OuterXml);
                XmlNode validTicketInfoNode = responseDoc.SelectSingleNode("//ValidTicketInfo");
                int ticketSectionCount = 0;
                if (validTicketInfoNode != null)
                {
                    foreach (XmlNode child in validTicketInfoNode.ChildNodes)
                    {
                        if (child.NodeType == XmlNodeType.Element
                            && "ETicketNum".Equals(child.LocalName, StringComparison.OrdinalIgnoreCase))
                        {
                            ticketSectionCount++;
                        }
                    }
                }

                if (ticketSectionCount == 0)
                {
                    int respLen = (responseDoc.OuterXml ?? "").Length;
                    AddWarning(
                        "ticketXml",
                        "TicketInfoDisplay empty (emptyValidTicketInfo) for pax " + passengerNumber
                        + ": ValidTicketInfo has zero <ETicketNum> sections"
                        + " (length=" + respLen + ") — host did not return ticket detail. Full XML in debug bundle.",
                        new { passengerNumber = passengerNumber, reason = "emptyValidTicketInfo", responseLen = respLen });

                    // On a divided PNR, retrieve the tickets one by one by number instead.
                    if (IsDividedBooking())
                    {
                        XmlDocument recovered = TryRecoverDividedTickets(factory, passengerNumber);
                        if (recovered != null)
                        {
                            responseDoc = recovered;
                        }
                    }
                }

                ticketInfoCache[passengerNumber] = responseDoc;
                return responseDoc;
            }
            catch (Exception ex)
            {
                AddWarning(
                    "ticketXml",
                    "GetTicketInfoXml failed for pax " + passengerNumber + ": " + ex.Message,
                    new { passengerNumber = passengerNumber },
                    ex);
                ticketInfoCache[passengerNumber] = null;
                return null;
            }
        }

        // Re-issue a fresh `RetrieveCurrentBookingFile` against the
        // session-current PNR so the SDK rebuilds `FiledFares` from the host's
        // pricing data (fare basis / baggage). A SEPARATE helper from
        // `GetTicketInfoXml` because they solve orthogonal problems.
        private BookingFile GetEnrichedBookingFile(GalileoDesktopFactory factory)
        {
            if (enrichedBookingFile != null)
            {
                return enrichedBookingFile;
            }

            if (factory == null || bookingFile.FiledFares == null || bookingFile.FiledFares.Count == 0)
            {
                enrichedBookingFile = bookingFile;
                return enrichedBookingFile;
            }

            try
            {
                Collection<int> filedFareNumbers = new Collection<int>();
                foreach (AirFiledFareQuote q in bookingFile.FiledFares)
                {
                    filedFareNumbers.Add(q.Number);
                }

                enrichedBookingFile = factory.RetrieveCurrentBookingFile(filedFareNumbers);
            }
            catch (Exception ex)
            {
                // A failed re-fetch falls back to the original booking file;
                // log it so the missing fare/baggage data can be traced.
                DiagnosticLog.Error("retrieveCurrentBookingFile", ex);
                AddWarning(
                    "retrieveCurrentBookingFile",
                    "RetrieveCurrentBookingFile failed — fare/baggage data will be incomplete: " + ex.Message,
                    null,
                    ex);
                enrichedBookingFile = bookingFile;
            }

            return enrichedBookingFile;
        }

        // `FiledFares.AdditionalPassengerInformation`
        // is normally NULL on a finished PNR, so use `FiledFares.Fares`
        // instead - that's where the SDK populates per-passenger fare
        // information including `BaggageAllowance` per (passenger, segment).
        private string GetBaggageAllowance(GalileoDesktopFactory factory, int passengerNumber, int segmentNumber)
        {
            BookingFile source = GetEnrichedBookingFile(factory);
            if (source == null || source.FiledFares == null)
            {
                return "";
            }

            try
            {
                foreach (AirFiledFareQuote quote in source.FiledFares)
                {
                    if (quote.Fares == null)
                    {
                        continue;
                    }

                    foreach (AirFiledFare fare in quote.Fares)
                    {
                        if (fare.Passengers == null
                            || !fare.Passengers.Any(p => p.PassengerNumber == passengerNumber)
                            || fare.SegmentInformation == null)
                        {
                            continue;
                        }

                        AirFiledFareSegment segInfo = fare.SegmentInformation.FirstOrDefault(si => si.SegmentNumber == segmentNumber);
                        if (segInfo != null)
                        {
                            return segInfo.BaggageAllowance ?? "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning(
                    "filedFaresBaggage",
                    "FiledFares baggage failed for pax " + passengerNumber + " seg " + segmentNumber + ": " + ex.Message,
                    new { passengerNumber = passengerNumber, segment = segmentNumber },
                    ex);
            }

            return "";
        }

        // TKNE map first, then the FiledFares fallback. The host-backed
        // per-segment ticket lookup is `GetETicketFromTicketInfo`, which
        // cross-references `AirSegInfo.Dt/AirV/StartAirp/EndAirp` against
        // host-reported `ValidTicketInfo` sections.
        private string GetETicketForPassengerSegment(int passengerNumber, int segmentNumber)
        {
            Dictionary<int, TkneEntry> map = BuildSegmentToTicketMap(passengerNumber);
            if (map.ContainsKey(segmentNumber))
            {
                return map[segmentNumber].TicketNumber;
            }

            // Fallback: FiledFares + additional passenger info.
            if (bookingFile.FiledFares == null)
            {
                return "";
            }

            try
            {
                foreach (AirFiledFareQuote quote in bookingFile.FiledFares)
                {
                    if (quote.SegmentNumbers == null
                        || !quote.SegmentNumbers.Contains(segmentNumber)
                        || quote.AdditionalPassengerInformation == null)
                    {
                        continue;
                    }

                    AirFiledFarePassenger info = quote.AdditionalPassengerInformation.FirstOrDefault(
                        pi => pi.Passenger != null && pi.Passenger.PassengerNumber == passengerNumber && pi.HasBeenTicketed);
                    if (info != null)
                    {
                        return info.TicketNumber ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning(
                    "ticketLookup",
                    "GetETicketForPassengerSegment failed for pax " + passengerNumber + " seg " + segmentNumber + ": " + ex.Message,
                    new { passengerNumber = passengerNumber, segment = segmentNumber },
                    ex);
            }

            return "";
        }

        // Match the host's AirV / FirstTkNum against
        // (DateTime, AirlineCode, StartAirport, EndAirport). This pairs a
        // specific Segment[N] with its host-reported ticket section. No
        // placeholder; if the section isn't in the response we return "".
        private string GetETicketFromTicketInfo(GalileoDesktopFactory factory, Person passenger, AirSegment segment)
        {
            if (factory == null || passenger == null || segment == null)
            {
                return "";
            }

            // TKNE is authoritative when the PNR has tickets.
            Dictionary<int, TkneEntry> tkne = BuildSegmentToTicketMap(passenger.PassengerNumber);
            if (tkne.ContainsKey(segment.SegmentNumber))
            {
                return tkne[segment.SegmentNumber].TicketNumber;
            }

            try
            {
                XmlDocument ticketInfo = GetTicketInfoXml(factory, passenger.PassengerNumber);
                if (ticketInfo == null)
                {
                    return "";
                }

                string segOrigin      = segment.Origin == null  ? "" : (segment.Origin.Code  ?? "");
                string segDestination = segment.Destination == null ? "" : (segment.Destination.Code ?? "");
                string segCarrier     = segment.Carrier == null ? "" : (segment.Carrier.Code ?? "");
                string segDate        = segment.StartDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

                foreach (List<XmlNode> section in GroupTicketSections(ticketInfo))
                {
                    XmlNode header = section[0];
                    string ticketNumber  = SelectInner(header, "FirstTkNum");
                    string responseCarrier = SelectInner(header, "AirV");
                    if (string.IsNullOrEmpty(ticketNumber))
                    {
                        continue;
                    }

                    foreach (XmlNode node in section)
                    {
                        if (!"AirSegInfo".Equals(node.LocalName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        string sectionDate   = SelectInner(node, "Dt");
                        string responseAirV  = SelectInner(node, "AirV");
                        string sectionOrigin = SelectInner(node, "StartAirp");
                        string sectionDest   = SelectInner(node, "EndAirp");

                        if (sectionDate      != segDate ||
                            !responseAirV.Equals(segCarrier,      StringComparison.OrdinalIgnoreCase) ||
                            !sectionOrigin.Equals(segOrigin,      StringComparison.OrdinalIgnoreCase) ||
                            !sectionDest.Equals(segDestination,   StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Match - return the ticket inside this section.
                        string prefix = string.IsNullOrEmpty(responseCarrier) ? "" : (responseCarrier + "-");
                        return prefix + ticketNumber;
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning(
                    "ticketXmlLookup",
                    "GetETicketFromTicketInfo failed for pax " + passenger.PassengerNumber
                    + " seg " + segment.SegmentNumber + ": " + ex.Message,
                    new { passengerNumber = passenger.PassengerNumber, segment = segment.SegmentNumber },
                    ex);
            }

            return "";
        }

        // A conjunction ticket is ranged in the host response:
        // `<FirstTkNum>` + `<LastTkNum>`. When LastTkNum is present and
        // expands to a different number than FirstTkNum, emit
        // `<AirV>-<FirstTkNum>-<LastTkNum>` for display and a full
        // `last_ticket_number` for parsers that need the last ticket
        // independently. Single tickets remain untouched.
        private void PopulateConjunctionDisplay(JObject ticket, string ticketNumber, int passengerNumber, GalileoDesktopFactory factory)
        {
            if (factory == null || ticket == null)
            {
                return;
            }

            try
            {
                XmlDocument ticketInfo = GetTicketInfoXml(factory, passengerNumber);
                if (ticketInfo == null)
                {
                    return;
                }

                string numericPart = TicketNumericPart(ticketNumber);
                List<XmlNode> match = FindMatchingTicketSection(ticketInfo, numericPart);
                if (match == null || match.Count == 0)
                {
                    return;
                }

                XmlNode header = match[0];
                string firstTkNum = SelectInner(header, "FirstTkNum");
                string lastTkNum  = SelectInner(header, "LastTkNum");
                string airV       = SelectInner(header, "AirV");

                if (string.IsNullOrEmpty(lastTkNum) || string.IsNullOrEmpty(firstTkNum))
                {
                    return;
                }

                string expandedLast = ExpandLastTkNum(firstTkNum, lastTkNum);
                if (expandedLast.Equals(firstTkNum, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // A reversed conjunction range is malformed; report it and
                // leave the ticket as a single ticket.
                long firstLong, lastLong;
                if (long.TryParse(firstTkNum, NumberStyles.None, CultureInfo.InvariantCulture, out firstLong) &&
                    long.TryParse(expandedLast, NumberStyles.None, CultureInfo.InvariantCulture, out lastLong) &&
                    lastLong < firstLong)
                {
                    AddWarning(
                        "conjunctionRange",
                        "Reversed conjunction range for pax " + passengerNumber + " ticket " + ticketNumber
                        + " (FirstTkNum=" + firstTkNum + " LastTkNum=" + lastTkNum + " → expandedLast=" + expandedLast + ") — emitting as single ticket",
                        new { passengerNumber = passengerNumber, ticketNumber = ticketNumber, firstTkNum = firstTkNum, lastTkNum = lastTkNum, expandedLast = expandedLast });
                    return;
                }

                string airvPrefix = string.IsNullOrEmpty(airV) ? "" : (airV + "-");
                ticket["ticket_number_display"] = airvPrefix + firstTkNum + "-" + lastTkNum;
                ticket["last_ticket_number"]    = airvPrefix + expandedLast;
            }
            catch (Exception ex)
            {
                AddWarning(
                    "conjunctionDisplay",
                    "PopulateConjunctionDisplay failed for pax " + passengerNumber + " ticket " + ticketNumber + ": " + ex.Message,
                    new { passengerNumber = passengerNumber, ticketNumber = ticketNumber },
                    ex);
            }
        }

        // BookingFileRemark.SegmentNumber is a reliable association flag.
        private JArray ExtractSegmentRemarks(int segmentNumber)
        {
            JArray remarks = new JArray();
            ReadOnlyCollection<BookingFileRemark> rmks = bookingFile.ItineraryRemarks;
            if (rmks == null)
            {
                return remarks;
            }

            foreach (BookingFileRemark remark in rmks)
            {
                if (remark.SegmentNumber.GetValueOrDefault() == segmentNumber && remark.SegmentNumber.HasValue)
                {
                    remarks.Add(remark.Text ?? "");
                }
            }

            return remarks;
        }

        private class ServiceInfo
        {
            public int SegmentNumber;
            public List<LegServiceInfo> Legs = new List<LegServiceInfo>();
            public List<LegCarbonEmission> CarbonEmissions = new List<LegCarbonEmission>();
        }

        private class LegServiceInfo
        {
            public string CityPair = "";
            public string MealCode = "";
            public string MealDescription = "";
            public string OtherServices = "";
            public string Equipment = "";
        }

        private class LegCarbonEmission
        {
            public decimal EconomyEmission;
            public decimal PremiumEmission;
            public string CityPair = "";
        }

        private class JourneyMetrics
        {
            public int SegmentNumber;
            public int FlownMiles;
            public List<LegMetric> LegMetrics = new List<LegMetric>();
        }

        private class LegMetric
        {
            public int FlyTimeMinutes;
            public int GroundTimeMinutes;
            public string CityPair = "";
            public string DomesticOrInternational = "";
            public string DeptTerminal = "";
            public string DestTerminal = "";
        }

        private struct TkneEntry
        {
            public string TicketNumber;
            public int CouponNumber;
        }
    }
}
