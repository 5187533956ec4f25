/*
 * Enriches per-leg flight JSON with matched service data (meals, other services, equipment, carbon
 * figures) and journey metrics (durations, terminals), or builds legs from those sources when none
 * exist. Legs are matched by their origin code joined to their destination code. The file also
 * builds location objects, looks up vendor record locators and reads baggage allowances from
 * per-passenger TicketInfo XML held by the instance. Transaction names are chosen once per process
 * by a locked probe of the DFL folders, whose static results later calls reuse. Divided bookings
 * are detected through a memoised flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrefen.Frontdesk.Common;
using Lorrefen.TravMis.Common;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Lorrefen.Frontdesk.DataLayer
{
    internal partial class PnrExtractor
    {
        /// <summary>
        /// Walks every leg and looks up service and carbon entries by the leg's joined city pair;
        /// svcInfo and its Legs and CarbonEmissions lists are read without null checks, so they
        /// must be non-null.
        /// </summary>
        private void ApplyServiceInfoToLegs(JArray legs, ServiceInfo svcInfo)
        {
            if (legs == null) return;
            foreach (JObject leg in legs)
            {
                var origin = leg["origin"];
                var dest = leg["destination"];
                // A missing origin or destination object, or a missing code, becomes an empty
                // string, so the pair then holds only the other code.
                string originCode = origin != null && origin["code"] != null ? origin["code"].ToString() : "";
                string destCode = dest != null && dest["code"] != null ? dest["code"].ToString() : "";
                // Example: origin LHR and destination JFK give "LHRJFK".
                string legCityPair = originCode + destCode;

                // An entry matches when its CityPair equals the leg pair ignoring case, either as
                // stored or with its spaces removed; "LHR JFK" matches "LHRJFK". Only the entry's
                // spaces are stripped, not the leg's, and the first match in list order wins.
                var legSvc = svcInfo.Legs.FirstOrDefault(l => l.CityPair.Equals(legCityPair, StringComparison.OrdinalIgnoreCase)
                    || l.CityPair.Replace(" ", "").Equals(legCityPair, StringComparison.OrdinalIgnoreCase));
                if (legSvc != null)
                {
                    if (!string.IsNullOrEmpty(legSvc.MealCode))
                        leg["meal_codes"] = new JArray(legSvc.MealCode);
                    if (!string.IsNullOrEmpty(legSvc.MealDescription))
                        leg["meal_description"] = legSvc.MealDescription;
                    if (!string.IsNullOrEmpty(legSvc.OtherServices))
                        leg["other_services"] = legSvc.OtherServices;
                    if (!string.IsNullOrEmpty(legSvc.Equipment))
                    {
                        // Equipment is only a gap filler: an equipment_code already on the leg is
                        // kept, and only a missing or empty one takes the service value.
                        string existing = leg["equipment_code"] != null ? leg["equipment_code"].ToString() : "";
                        if (string.IsNullOrEmpty(existing))
                            leg["equipment_code"] = legSvc.Equipment;
                    }
                }

                // Carbon entries are matched independently of the service entry, with the same two
                // comparisons, so a leg can get carbon data without service data and the reverse.
                var carbonEntry = svcInfo.CarbonEmissions.FirstOrDefault(c =>
                    c.CityPair.Equals(legCityPair, StringComparison.OrdinalIgnoreCase)
                    || c.CityPair.Replace(" ", "").Equals(legCityPair, StringComparison.OrdinalIgnoreCase));
                if (carbonEntry != null)
                {
                    // When matched, both carbon values always overwrite whatever the leg already
                    // held.
                    leg["carbon_emission_economy"] = carbonEntry.EconomyEmission;
                    leg["carbon_emission_premium"] = carbonEntry.PremiumEmission;
                }
            }
        }

        /// <summary>
        /// Same walk as ApplyServiceInfoToLegs, but the data comes from metrics.LegMetrics, which
        /// must be non-null.
        /// </summary>
        private void ApplyJourneyMetricsToLegs(JArray legs, JourneyMetrics metrics)
        {
            if (legs == null) return;
            foreach (JObject leg in legs)
            {
                var origin = leg["origin"];
                var dest = leg["destination"];
                string originCode = origin != null && origin["code"] != null ? origin["code"].ToString() : "";
                string destCode = dest != null && dest["code"] != null ? dest["code"].ToString() : "";
                string legCityPair = originCode + destCode;

                // Only a case-insensitive comparison of the metric's CityPair as stored is made;
                // no spaces are removed here.
                var legMetric = metrics.LegMetrics.FirstOrDefault(l => l.CityPair.Equals(legCityPair, StringComparison.OrdinalIgnoreCase));
                if (legMetric != null)
                {
                    // A zero or negative value means no data, so the leg keeps any duration or
                    // ground time it already had.
                    if (legMetric.FlyTimeMinutes > 0)
                        leg["flight_duration_minutes"] = legMetric.FlyTimeMinutes;
                    if (legMetric.GroundTimeMinutes > 0)
                        leg["ground_time_minutes"] = legMetric.GroundTimeMinutes;
                    if (!string.IsNullOrEmpty(legMetric.DomesticOrInternational))
                        leg["domestic_or_international"] = legMetric.DomesticOrInternational;
                    // Terminals, like equipment above, only fill gaps: a non-empty terminal
                    // already on the location is never replaced.
                    if (!string.IsNullOrEmpty(legMetric.DeptTerminal))
                    {
                        var originObj = leg["origin"];
                        if (originObj != null)
                        {
                            string existingTerminal = originObj["terminal"] != null ? originObj["terminal"].ToString() : "";
                            if (string.IsNullOrEmpty(existingTerminal)) originObj["terminal"] = legMetric.DeptTerminal;
                        }
                    }
                    if (!string.IsNullOrEmpty(legMetric.DestTerminal))
                    {
                        var destObj = leg["destination"];
                        if (destObj != null)
                        {
                            string existingTerminal = destObj["terminal"] != null ? destObj["terminal"].ToString() : "";
                            if (string.IsNullOrEmpty(existingTerminal)) destObj["terminal"] = legMetric.DestTerminal;
                        }
                    }
                }
            }
        }

        // segEquipCode is the segment's fleet code as a FALLBACK only: a leg's
        // own Equipment value wins when present.
        private JArray RebuildLegsFromTerminalData(ServiceInfo svcInfo, JourneyMetrics metrics, string segEquipCode)
        {
            // Journey metrics take priority as the source of legs; service legs are used only when
            // there are no metrics, and with neither source an empty array is returned.
            var legsArray = new JArray();
            if (metrics != null && metrics.LegMetrics.Count > 0)
            {
                foreach (var legMetric in metrics.LegMetrics)
                {
                    // Example: "LHR JFK" becomes "LHRJFK", giving origin "LHR" and destination
                    // "JFK". Five characters "LHRJF" give "LHR" and "JF"; fewer than four give an
                    // empty destination; anything past six characters is dropped.
                    string cityPair = legMetric.CityPair.Replace(" ", "");
                    string originCode = cityPair.Length >= 3 ? cityPair.Substring(0, 3) : "";
                    string destCode = cityPair.Length >= 6 ? cityPair.Substring(3, 3) : cityPair.Length > 3 ? cityPair.Substring(3) : "";

                    var leg = new JObject();
                    // The location objects carry empty name and country fields and, unlike
                    // BuildLocation output, no is_airport key; only code and terminal come from
                    // the metric.
                    leg["origin"] = new JObject { ["code"] = originCode, ["city_name"] = "", ["country_code"] = "", ["country_name"] = "", ["airport_name"] = "", ["terminal"] = legMetric.DeptTerminal ?? "" };
                    leg["destination"] = new JObject { ["code"] = destCode, ["city_name"] = "", ["country_code"] = "", ["country_name"] = "", ["airport_name"] = "", ["terminal"] = legMetric.DestTerminal ?? "" };
                    // Durations are copied as they are, zero included, because every leg here is
                    // new.
                    leg["flight_duration_minutes"] = legMetric.FlyTimeMinutes;
                    leg["ground_time_minutes"] = legMetric.GroundTimeMinutes;
                    // Starts with the segment fleet code; a matched service entry with its own
                    // Equipment overrides it below.
                    leg["equipment_code"] = segEquipCode;
                    leg["equipment_name"] = "";
                    leg["meal_codes"] = new JArray();
                    leg["domestic_or_international"] = legMetric.DomesticOrInternational;

                    if (svcInfo != null)
                    {
                        string legCityPair = originCode + destCode;
                        // The rebuilt pair has no spaces, so only the stripped service pair is
                        // compared, ignoring case.
                        var legSvc = svcInfo.Legs.FirstOrDefault(l => l.CityPair.Replace(" ", "").Equals(legCityPair, StringComparison.OrdinalIgnoreCase));
                        if (legSvc != null)
                        {
                            if (!string.IsNullOrEmpty(legSvc.MealCode))
                                leg["meal_codes"] = new JArray(legSvc.MealCode);
                            if (!string.IsNullOrEmpty(legSvc.MealDescription))
                                leg["meal_description"] = legSvc.MealDescription;
                            if (!string.IsNullOrEmpty(legSvc.OtherServices))
                                leg["other_services"] = legSvc.OtherServices;
                            if (!string.IsNullOrEmpty(legSvc.Equipment))
                                leg["equipment_code"] = legSvc.Equipment;
                        }
                        // Carbon data is looked up by the same stripped pair whether or not a
                        // service entry matched.
                        var carbonEntry = svcInfo.CarbonEmissions.FirstOrDefault(c => c.CityPair.Replace(" ", "").Equals(legCityPair, StringComparison.OrdinalIgnoreCase));
                        if (carbonEntry != null)
                        {
                            leg["carbon_emission_economy"] = carbonEntry.EconomyEmission;
                            leg["carbon_emission_premium"] = carbonEntry.PremiumEmission;
                        }
                    }
                    legsArray.Add(leg);
                }
            }
            else if (svcInfo != null && svcInfo.Legs.Count > 0)
            {
                // In this branch no timing or terminal data exists, so durations are zero and
                // terminals and domestic_or_international are empty.
                foreach (var legSvc in svcInfo.Legs)
                {
                    string cityPair = legSvc.CityPair.Replace(" ", "");
                    string originCode = cityPair.Length >= 3 ? cityPair.Substring(0, 3) : "";
                    string destCode = cityPair.Length >= 6 ? cityPair.Substring(3, 3) : cityPair.Length > 3 ? cityPair.Substring(3) : "";

                    var leg = new JObject();
                    leg["origin"] = new JObject { ["code"] = originCode, ["city_name"] = "", ["country_code"] = "", ["country_name"] = "", ["airport_name"] = "", ["terminal"] = "" };
                    leg["destination"] = new JObject { ["code"] = destCode, ["city_name"] = "", ["country_code"] = "", ["country_name"] = "", ["airport_name"] = "", ["terminal"] = "" };
                    leg["flight_duration_minutes"] = 0;
                    leg["ground_time_minutes"] = 0;
                    // A leg's own Equipment wins; otherwise the segment fleet code is used, which
                    // may itself be null or empty.
                    leg["equipment_code"] = !string.IsNullOrEmpty(legSvc.Equipment) ? legSvc.Equipment : segEquipCode;
                    leg["equipment_name"] = "";
                    leg["meal_codes"] = !string.IsNullOrEmpty(legSvc.MealCode) ? new JArray(legSvc.MealCode) : new JArray();
                    if (!string.IsNullOrEmpty(legSvc.MealDescription))
                        leg["meal_description"] = legSvc.MealDescription;
                    if (!string.IsNullOrEmpty(legSvc.OtherServices))
                        leg["other_services"] = legSvc.OtherServices;
                    leg["domestic_or_international"] = "";
                    legsArray.Add(leg);
                }
            }
            return legsArray;
        }

        /// <summary>
        /// Clamps instead of throwing when the range runs past the end: SafeSubstring("ABCDE", 3,
        /// 5) clamps length to 2 and returns "DE". A null string or a start at or past the end
        /// returns "". A negative start or length is not guarded.
        /// </summary>
        private static string SafeSubstring(string s, int start, int length)
        {
            if (s == null || start >= s.Length) return "";
            if (start + length > s.Length) length = s.Length - start;
            return s.Substring(start, length);
        }

        /// <summary>
        /// Turns an IATA location into the JSON shape used for origin and destination; a null
        /// location yields empty strings, is_airport false and the given terminal.
        /// </summary>
        private JObject BuildLocation(IataLocation location, string terminal = null)
        {
            var obj = new JObject();
            obj["code"] = location?.Code ?? "";
            obj["city_name"] = location?.CityName ?? "";
            obj["airport_name"] = location?.Name ?? "";
            obj["country_code"] = location?.CountryCode ?? "";
            obj["country_name"] = location?.CountryName ?? "";
            obj["is_airport"] = location != null && location.IsAirport;
            obj["terminal"] = terminal ?? "";
            return obj;
        }

        /// <summary>
        /// Returns the RecordLocator of the first vendor locator whose vendor code equals the
        /// carrier code exactly, case included; empty when the list is null, the carrier code is
        /// empty or nothing matches.
        /// </summary>
        private string GetVendorLocator(ReadOnlyCollection<BookingFileVendorLocator> vendorLocators, string carrierCode)
        {
            if (vendorLocators == null || string.IsNullOrEmpty(carrierCode)) return "";
            var found = vendorLocators.FirstOrDefault(v => v.Vendor != null && v.Vendor.Code == carrierCode);
            return found != null ? (found.RecordLocator ?? "") : "";
        }

        /// <summary>
        /// Lists the booking's vendor locators in their original order, duplicates included; a null
        /// list gives an empty array.
        /// </summary>
        private JArray ExtractVendorLocators()
        {
            var arr = new JArray();
            var locs = bookingFile.VendorLocators;
            if (locs == null) return arr;
            foreach (var loc in locs)
            {
                // Entries with no vendor are skipped because the vendor code is needed for each
                // output object.
                if (loc == null || loc.Vendor == null) continue;
                var obj = new JObject();
                obj["vendor_code"] = loc.Vendor.Code ?? "";
                obj["record_locator"] = loc.RecordLocator ?? "";
                arr.Add(obj);
            }
            return arr;
        }

        /// <summary>
        /// Reads the booking-level email list and returns the Address of the first entry flagged as
        /// a To address; empty when the list is null or empty or none is flagged.
        /// </summary>
        private string GetPassengerEmail(Person p)
        {
            var emails = bookingFile.EmailAddresses;
            if (emails != null && emails.Count > 0)
            {
                var e = emails.FirstOrDefault(em => em.IsToAddress);
                return e != null ? (e.Address ?? "") : "";
            }
            return "";
        }

        private string GetPassengerPhone(Person p)
        {
            return "";
        }

        private string GetTicketTimeLimit()
        {
            return "";
        }

        // Baggage allowance (AllowCnt + AllowInd) of the passenger's
        // TicketInfo.xml AirSegInfo entry matching the segment's date, carrier
        // and airports.
        private string GetBaggageFromTicketInfo(GalileoDesktopFactory factory, Person passenger, AirSegment segment)
        {
            // Any null argument returns empty before the XML is fetched.
            if (factory == null || passenger == null || segment == null) return "";
            try
            {
                // GetTicketInfoXml is keyed by passenger number; a null document means no ticket
                // data, and the result is empty.
                XmlDocument doc = GetTicketInfoXml(factory, passenger.PassengerNumber);
                if (doc == null) return "";

                string originCode = segment.Origin != null ? segment.Origin.Code ?? "" : "";
                string destCode = segment.Destination != null ? segment.Destination.Code ?? "" : "";
                string carrierCode = segment.Carrier != null ? segment.Carrier.Code ?? "" : "";
                // The date is formatted as yyyyMMdd with the invariant culture so it compares as
                // text against the Dt element.
                string segDate = segment.StartDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                var segNodes = doc.GetElementsByTagName("AirSegInfo");
                foreach (XmlNode sn in segNodes)
                {
                    string sDt = "", sCar = "", sStart = "", sEnd = "", sCnt = "", sInd = "";
                    // Only direct child elements are read, by local name, so namespace prefixes do
                    // not matter; a repeated child overwrites the earlier value.
                    foreach (XmlNode child in sn.ChildNodes)
                    {
                        switch (child.LocalName)
                        {
                            case "Dt": sDt = child.InnerText; break;
                            case "AirV": sCar = child.InnerText; break;
                            case "StartAirp": sStart = child.InnerText; break;
                            case "EndAirp": sEnd = child.InnerText; break;
                            case "AllowCnt": sCnt = child.InnerText; break;
                            case "AllowInd": sInd = child.InnerText; break;
                        }
                    }
                    // First pass: date (exact text), carrier and both airports (ignoring case)
                    // must all match.
                    if (sDt != segDate) continue;
                    if (!sCar.Equals(carrierCode, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!sStart.Equals(originCode, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!sEnd.Equals(destCode, StringComparison.OrdinalIgnoreCase)) continue;
                    // The allowance is count text followed by indicator text, trimmed; e.g. "2"
                    // and "PC" give "2PC". An entry that matches but has neither value is skipped
                    // and the search goes on.
                    string combined = (sCnt + sInd).Trim();
                    if (!string.IsNullOrEmpty(combined)) return combined;
                }
                // Fallback: match on airports alone.
                foreach (XmlNode sn in segNodes)
                {
                    // Second pass over the same nodes in document order ignores date and carrier,
                    // so the first entry for the same airport pair with an allowance wins, even
                    // for another day or carrier.
                    string sStart = "", sEnd = "", sCnt = "", sInd = "";
                    foreach (XmlNode child in sn.ChildNodes)
                    {
                        switch (child.LocalName)
                        {
                            case "StartAirp": sStart = child.InnerText; break;
                            case "EndAirp": sEnd = child.InnerText; break;
                            case "AllowCnt": sCnt = child.InnerText; break;
                            case "AllowInd": sInd = child.InnerText; break;
                        }
                    }
                    if (!sStart.Equals(originCode, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!sEnd.Equals(destCode, StringComparison.OrdinalIgnoreCase)) continue;
                    string combined = (sCnt + sInd).Trim();
                    if (!string.IsNullOrEmpty(combined)) return combined;
                }
            }
            catch (Exception ex)
            {
                // Failures are reported as a warning tagged with passenger and segment numbers,
                // not thrown, and the method returns empty.
                AddWarning("baggage", "GetBaggageFromTicketInfo failed for pax " + passenger.PassengerNumber + " seg " + segment.SegmentNumber + ": " + ex.Message, new { passenger = passenger.PassengerNumber, seg = segment.SegmentNumber }, ex);
            }
            return "";
        }

        // Raw per-passenger TicketInfo.xml snapshots ({paxNumber: xml}) of the
        // documents fetched so far; passengers without a fetched snapshot are
        // absent.
        public Dictionary<int, string> GetTicketInfoXmlByPassenger()
        {
            var result = new Dictionary<int, string>();
            // Null cache entries are skipped, so only passengers whose document was fetched
            // appear; the values are the full OuterXml of each document.
            foreach (var kv in ticketInfoCache)
                if (kv.Value != null)
                    result[kv.Key] = kv.Value.OuterXml;
            return result;
        }

        // The TicketInfoDisplay transaction in effect for every TicketInfo.xml
        // fetch. Null while neither the preferred DFL nor any sibling is
        // installed.
        internal static string ResolveTicketInfoTransaction()
        {
            // one probe per process — the SDK install does not change at runtime
            lock (ticketInfoTxnLock)
            {
                // The flag is set before probing, so even if the probe throws, later calls return
                // the stored result and do not probe again.
                if (ticketInfoTxnProbed) return resolvedTicketInfoTxn;
                ticketInfoTxnProbed = true;
                resolvedTicketInfoTxn = ProbeTicketInfoTransaction();
                // The log records the resolved and preferred names, whether the preferred name
                // won, and the catalog and directory list that ProbeTicketInfoTransaction stored.
                DiagnosticLog.Info("ticketInfoTxn", new { resolved = resolvedTicketInfoTxn, preferred = PreferredTicketInfoTransaction, preferredInstalled = PreferredTicketInfoTransaction.Equals(resolvedTicketInfoTxn, StringComparison.OrdinalIgnoreCase), catalog = probedTicketInfoCatalog, probedDirs = probedDflDirs });
                return resolvedTicketInfoTxn;
            }
        }

        // the DFL directories searched for TicketInfoDisplay transactions
        internal static string TicketInfoDflSearchPaths()
        {
            // probedDflDirs is only assigned during the probe, so reading it before this call
            // would give its unset value.
            ResolveTicketInfoTransaction(); // probe first so the dir list is filled
            return probedDflDirs;
        }

        /// <summary>
        /// Like ProbeDflTransaction, but fixed to the TicketInfoDisplay prefix and preferred name,
        /// and it also stores the searched directories and the sorted catalog of found names in
        /// static fields for diagnostics.
        /// </summary>
        private static string ProbeTicketInfoTransaction()
        {
            const string prefix = TicketInfoDflPrefix;
            var found = new List<string>();
            var probedDirs = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both Program Files roots are searched because the shared folder can sit under
            // either.
            foreach (var specialFolder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string dir = Environment.GetFolderPath(specialFolder)
                    + "\\Common Files\\Galileo International Shared\\UtaDAA\\DFL";
                // When both special folders resolve to the same path, the seen set keeps that path
                // to a single scan and a single entry in the directory list.
                if (!seen.Add(dir)) continue;
                probedDirs.Add(dir);
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    // A missing directory or an I/O error skips only that directory; names found
                    // in other directories still count.
                    foreach (string f in Directory.GetFiles(dir, prefix + "*.dfl"))
                    {
                        string name = Path.GetFileNameWithoutExtension(f);
                        // The same transaction installed under both roots is listed once; names
                        // compare ignoring case.
                        if (!found.Contains(name, StringComparer.OrdinalIgnoreCase))
                            found.Add(name);
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warn("ticketInfoTxn", "DFL scan failed for " + dir + ": " + ex.Message);
                    continue;
                }
            }
            // Every directory tried is listed, including ones that did not exist or failed to
            // scan.
            probedDflDirs = string.Join(" OR ", probedDirs.ToArray());
            found.Sort(StringComparer.OrdinalIgnoreCase);
            probedTicketInfoCatalog = string.Join(", ", found.ToArray());
            // Null means no matching DFL file in any searched directory.
            if (found.Count == 0) return null;
            // exact-name match first — a differently cased file name must not
            // force the higher-number fallback
            foreach (string name in found)
                if (PreferredTicketInfoTransaction.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return PreferredTicketInfoTransaction;
            // fallback: highest matching version number (never lexicographic —
            // TicketInfoDisplay_9 must not beat _10/_11)
            string bestName = null;
            int bestNumber = int.MinValue;
            foreach (string name in found)
            {
                int number;
                // The text after the prefix is parsed as an integer; a suffix that does not parse
                // counts as -1, so it loses to any non-negative version.
                if (!int.TryParse(name.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                    number = -1;
                // Example: suffixes "9", "10" and "11" give 9, 10 and 11, so the "11" name wins
                // although "9" sorts last as text. Equal numbers, such as two unparsable suffixes
                // both at -1, are settled by the ordinally greater name so the choice does not
                // depend on list order.
                if (bestName == null || number > bestNumber
                    || (number == bestNumber && string.CompareOrdinal(name, bestName) > 0))
                { bestName = name; bestNumber = number; }
            }
            return bestName;
        }

        // Transaction in effect for every ETicketRetrieval fetch — the pattern
        // of ResolveTicketInfoTransaction.
        internal static string ResolveETicketRetrievalTransaction()
        {
            // Has its own lock and fields, so the e-ticket probe and the TicketInfo probe run and
            // are cached independently.
            lock (etrTxnLock)
            {
                if (etrTxnProbed) return resolvedEtrTxn;
                etrTxnProbed = true;
                // Uses the general probe, which records no directory list or catalog, so only the
                // resolved and preferred names reach the log.
                resolvedEtrTxn = ProbeDflTransaction(ETicketRetrievalDflPrefix, PreferredETicketRetrievalTransaction);
                DiagnosticLog.Info("eticketRetrievalTxn", new { resolved = resolvedEtrTxn, preferred = PreferredETicketRetrievalTransaction });
                return resolvedEtrTxn;
            }
        }

        // Existence probe over the UtaDAA DFL directories: exact preferred
        // name first, then ANY <prefix>N sibling ordered by the numeric
        // version, never lexicographically. Null while neither the preferred
        // nor any sibling exists.
        private static string ProbeDflTransaction(string prefix, string preferred)
        {
            // Scans the same two UtaDAA DFL directories, with the same de-duplication of
            // directories and names, for files named prefix followed by anything with the .dfl
            // extension.
            var found = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var specialFolder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string dir = Environment.GetFolderPath(specialFolder)
                    + "\\Common Files\\Galileo International Shared\\UtaDAA\\DFL";
                if (!seen.Add(dir)) continue;
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string f in Directory.GetFiles(dir, prefix + "*.dfl"))
                    {
                        string name = Path.GetFileNameWithoutExtension(f);
                        if (!found.Contains(name, StringComparer.OrdinalIgnoreCase))
                            found.Add(name);
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warn("dflProbe", "DFL scan failed for " + dir + ": " + ex.Message);
                    continue;
                }
            }
            // Returning null lets callers tell that no transaction of this family is installed.
            if (found.Count == 0) return null;
            // exact-name match first — a differently cased file name must not
            // force the higher-number fallback
            foreach (string name in found)
                if (preferred.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return preferred;
            // fallback: highest matching version number (never lexicographic —
            // e.g. ..._9 must not beat ..._10)
            string bestName = null;
            int bestNumber = int.MinValue;
            foreach (string name in found)
            {
                int number;
                // Same numeric ranking as ProbeTicketInfoTransaction: unparsable suffixes count as
                // -1, and ties go to the ordinally greater name.
                if (!int.TryParse(name.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                    number = -1;
                if (bestName == null || number > bestNumber
                    || (number == bestNumber && string.CompareOrdinal(name, bestName) > 0))
                { bestName = name; bestNumber = number; }
            }
            return bestName;
        }

        // Locator named by a split/divide remark of this PNR, when it differs
        // from this PNR's own locator. Returns null when no such remark can be
        // found. Finding a remark is NOT proof of being the divided copy — the
        // BookingFileIsSplit flag is the authority (see IsDividedBooking).
        private string FindSplitOriginalLocator()
        {
            try
            {
                // Remarks are read in list order and the first usable locator found is returned.
                var remarks = bookingFile.Remarks;
                if (remarks == null) return null;
                foreach (var r in remarks)
                {
                    // The text is trimmed and upper-cased first, so the prefix tests and the
                    // upper-case-only pattern work on lower-case remarks too.
                    string t = (r.Text ?? "").Trim().ToUpperInvariant();
                    if (t.StartsWith("SPLIT PTY/", StringComparison.Ordinal) || t.StartsWith("DIVIDED", StringComparison.Ordinal))
                    {
                        // locator is the last 6-char token on the line
                        Match m = Regex.Match(t, @"/([A-Z0-9]{6})\s*$");
                        // Example: "SPLIT PTY/ABC123" yields "ABC123" unless that is this PNR's
                        // own locator, in which case the remark is passed over and the search
                        // continues.
                        if (m.Success && !m.Groups[1].Value.Equals(bookingFile.RecordLocator ?? "", StringComparison.OrdinalIgnoreCase))
                            return m.Groups[1].Value;
                    }
                }
            }
            catch (Exception ex) { DiagnosticLog.Warn("splitLocator", "Could not read split remark: " + ex.Message); }
            // Reached when no remark qualifies or reading the remarks throws; the exception is
            // logged, not rethrown.
            return null;
        }

        // Whether the API reports this booking as split. Reading
        // BookingFileIsSplit can throw; that is treated as "false", not as an
        // error.
        private static bool SafeIsSplit(BookingFile bf)
        {
            // A null booking file also counts as not split.
            try { return bf != null && bf.BookingFileIsSplit; }
            catch (Exception ex) { DiagnosticLog.Warn("splitFlag", "Could not read BookingFileIsSplit: " + ex.Message); return false; }
        }

        // True when this PNR was DIVIDED. The authoritative test is the API flag
        // BookingFileIsSplit; a split remark alone does not make it divided. Memoised.
        private bool IsDividedBooking()
        {
            // The first answer, including a false that came from an exception, is cached in
            // isDividedBooking and reused for the rest of the instance's life.
            if (!isDividedBooking.HasValue)
                isDividedBooking = SafeIsSplit(bookingFile);
            return isDividedBooking.Value;
        }
    }
}
