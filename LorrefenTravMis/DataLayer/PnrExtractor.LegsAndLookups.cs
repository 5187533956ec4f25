/*
 * Adds per-leg service, emissions, timing and terminal data to the JSON legs of an air segment, or
 * builds a new leg list from that data alone, and supplies helpers that read record locators,
 * e-mail, baggage allowances and split status from the booking file. Legs are matched to service
 * and metric entries by joining origin and destination codes into one city-pair key. The instance
 * helpers share the bookingFile field, the ticketInfoCache and a memoized divided-booking flag.
 * The transaction resolvers share static, lock-guarded state, so the host DFL folder is scanned at
 * most once per process for each kind of transaction.
 */
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Lorrefen.TravMis.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using Telerik.Windows.Controls;

namespace Lorrefen.TravMis.DataLayer
{
    internal partial class PnrExtractor
    {
        /// <summary>
        /// Writes onto the JObjects already in the array, so the caller's legs change in place.
        /// Each leg's key is its origin code plus its destination code, so LHR to JFK gives
        /// "LHRJFK". A service or emission entry matches if its CityPair equals that key, or equals
        /// it once spaces are removed ("LHR JFK"), ignoring case. The first match wins.
        /// </summary>
        private void ApplyServiceInfoToLegs(JArray legs, ServiceInfo svcInfo)
        {
            if (legs == null) return;
            foreach (JObject leg in legs)
            {
                // A missing origin or destination gives an empty code, so the key holds just the
                // other code and will rarely match.
                var originCode = leg["origin"]?["code"]?.ToString() ?? "";
                var destCode = leg["destination"]?["code"]?.ToString() ?? "";
                string legCityPair = originCode + destCode;

                var legSvc = svcInfo.Legs.FirstOrDefault(l => l.CityPair.Equals(legCityPair, StringComparison.OrdinalIgnoreCase) || l.CityPair.Replace(" ", "").Equals(legCityPair, StringComparison.OrdinalIgnoreCase));
                if (legSvc != null)
                {
                    // Meal, description and other-service values overwrite whatever the leg held,
                    // but only when the service entry has a value. Empty fields leave the leg
                    // unchanged.
                    if (!string.IsNullOrEmpty(legSvc.MealCode))
                        leg["meal_codes"] = new JArray(legSvc.MealCode);
                    if (!string.IsNullOrEmpty(legSvc.MealDescription))
                        leg["meal_description"] = legSvc.MealDescription;
                    if (!string.IsNullOrEmpty(legSvc.OtherServices))
                        leg["other_services"] = legSvc.OtherServices;
                    // Equipment only fills a blank leg value, so equipment already on the segment
                    // is kept.
                    if (!string.IsNullOrEmpty(legSvc.Equipment) && string.IsNullOrEmpty(leg["equipment_code"]?.ToString()))
                        leg["equipment_code"] = legSvc.Equipment;
                }

                var legCarbon = svcInfo.CarbonEmissions.FirstOrDefault(c => c.CityPair.Equals(legCityPair, StringComparison.OrdinalIgnoreCase) || c.CityPair.Replace(" ", "").Equals(legCityPair, StringComparison.OrdinalIgnoreCase));
                // Both emission figures are always written together once a city pair matches, even
                // if one of them is empty.
                if (legCarbon != null)
                {
                    leg["carbon_emission_economy"] = legCarbon.EconomyEmission;
                    leg["carbon_emission_premium"] = legCarbon.PremiumEmission;
                }
            }
        }

        /// <summary>
        /// Updates legs in place, like ApplyServiceInfoToLegs. Here the city pair must match
        /// exactly, ignoring case, because spaces in LegMetrics.CityPair are not removed before
        /// comparing.
        /// </summary>
        private void ApplyJourneyMetricsToLegs(JArray legs, JourneyMetrics metrics)
        {
            if (legs == null) return;
            foreach (JObject leg in legs)
            {
                var originCode = leg["origin"]?["code"]?.ToString() ?? "";
                var destCode = leg["destination"]?["code"]?.ToString() ?? "";
                string legCityPair = originCode + destCode;

                var legMetric = metrics.LegMetrics.FirstOrDefault(l => l.CityPair.Equals(legCityPair, StringComparison.OrdinalIgnoreCase));
                if (legMetric != null)
                {
                    // A zero or negative time is treated as unknown and skipped, so an existing
                    // duration on the leg is not wiped out.
                    if (legMetric.FlyTimeMinutes > 0)
                        leg["flight_duration_minutes"] = legMetric.FlyTimeMinutes;
                    if (legMetric.GroundTimeMinutes > 0)
                        leg["ground_time_minutes"] = legMetric.GroundTimeMinutes;
                    if (!string.IsNullOrEmpty(legMetric.DomesticOrInternational))
                        leg["domestic_or_international"] = legMetric.DomesticOrInternational;

                    // Terminals are only written when the leg's endpoint object exists and its
                    // terminal is blank. A terminal the leg already has always wins.
                    if (!string.IsNullOrEmpty(legMetric.DeptTerminal))
                    {
                        var origin = leg["origin"];
                        if (origin != null && string.IsNullOrEmpty(origin["terminal"]?.ToString()))
                            origin["terminal"] = legMetric.DeptTerminal;
                    }
                    if (!string.IsNullOrEmpty(legMetric.DestTerminal))
                    {
                        var dest = leg["destination"];
                        if (dest != null && string.IsNullOrEmpty(dest["terminal"]?.ToString()))
                            dest["terminal"] = legMetric.DestTerminal;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fresh leg list instead of enriching existing legs. It uses journey metrics when
        /// they have any legs, otherwise service legs, and otherwise returns an empty array. Origin
        /// and destination codes come from splitting the city pair, and the name, city and country
        /// fields are left empty.
        /// </summary>
        private JArray RebuildLegsFromTerminalData(ServiceInfo svcInfo, JourneyMetrics metrics, string segEquipCode)
        {
            JArray rebuilt = new JArray();
            if (metrics != null && metrics.LegMetrics.Count > 0)
            {
                foreach (var lm in metrics.LegMetrics)
                {
                    // With spaces removed, "LHR JFK" becomes "LHRJFK", giving origin "LHR" and
                    // destination "JFK". A five-character pair "LHRJF" gives destination "JF".
                    // Three characters give an empty destination, fewer give two empty codes, and
                    // anything past six characters is dropped.
                    var pair = lm.CityPair.Replace(" ", "");
                    var origCode = pair.Length >= 3 ? pair.Substring(0, 3) : "";
                    var dstCode = pair.Length >= 6 ? pair.Substring(3, 3) : (pair.Length > 3 ? pair.Substring(3) : "");

                    JObject corrected = new JObject();
                    corrected["origin"] = new JObject
                    {
                        ["code"] = origCode,
                        ["city_name"] = "",
                        ["country_code"] = "",
                        ["country_name"] = "",
                        ["airport_name"] = "",
                        ["terminal"] = lm.DeptTerminal ?? ""
                    };
                    corrected["destination"] = new JObject
                    {
                        ["code"] = dstCode,
                        ["city_name"] = "",
                        ["country_code"] = "",
                        ["country_name"] = "",
                        ["airport_name"] = "",
                        ["terminal"] = lm.DestTerminal ?? ""
                    };

                    // Metric values are copied as they are, including zeros, unlike
                    // ApplyJourneyMetricsToLegs, which skips values that are not positive.
                    corrected["flight_duration_minutes"] = lm.FlyTimeMinutes;
                    corrected["ground_time_minutes"] = lm.GroundTimeMinutes;
                    // The segment's equipment is the default. A non-empty equipment on the
                    // matching service leg overrides it a few lines below.
                    corrected["equipment_code"] = segEquipCode;
                    corrected["equipment_name"] = "";
                    corrected["meal_codes"] = new JArray();
                    corrected["domestic_or_international"] = lm.DomesticOrInternational;

                    if (svcInfo != null)
                    {
                        string legCityPair = origCode + dstCode;
                        // Service and emission entries are matched only with spaces removed from
                        // their city pair, against the key rebuilt from the split codes.
                        var legSvc = svcInfo.Legs.FirstOrDefault(l => l.CityPair.Replace(" ", "").Equals(legCityPair, StringComparison.OrdinalIgnoreCase));
                        if (legSvc != null)
                        {
                            if (!string.IsNullOrEmpty(legSvc.MealCode))
                                corrected["meal_codes"] = new JArray(legSvc.MealCode);
                            if (!string.IsNullOrEmpty(legSvc.MealDescription))
                                corrected["meal_description"] = legSvc.MealDescription;
                            if (!string.IsNullOrEmpty(legSvc.OtherServices))
                                corrected["other_services"] = legSvc.OtherServices;
                            if (!string.IsNullOrEmpty(legSvc.Equipment))
                                corrected["equipment_code"] = legSvc.Equipment;
                        }
                        var legCarbon = svcInfo.CarbonEmissions.FirstOrDefault(c => c.CityPair.Replace(" ", "").Equals(legCityPair, StringComparison.OrdinalIgnoreCase));
                        if (legCarbon != null)
                        {
                            corrected["carbon_emission_economy"] = legCarbon.EconomyEmission;
                            corrected["carbon_emission_premium"] = legCarbon.PremiumEmission;
                        }
                    }

                    rebuilt.Add(corrected);
                }
            }
            else if (svcInfo != null && svcInfo.Legs.Count > 0)
            {
                // With no metrics, timing and terminal data are unknown, so durations are written
                // as 0 and terminals and domestic/international as empty. No emissions are
                // attached on this path.
                foreach (var leg in svcInfo.Legs)
                {
                    var pair = leg.CityPair.Replace(" ", "");
                    var origCode = pair.Length >= 3 ? pair.Substring(0, 3) : "";
                    var dstCode = pair.Length >= 6 ? pair.Substring(3, 3) : (pair.Length > 3 ? pair.Substring(3) : "");

                    JObject corrected = new JObject();
                    corrected["origin"] = new JObject { ["code"] = origCode, ["city_name"] = "", ["country_code"] = "", ["country_name"] = "", ["airport_name"] = "", ["terminal"] = "" };
                    corrected["destination"] = new JObject { ["code"] = dstCode, ["city_name"] = "", ["country_code"] = "", ["country_name"] = "", ["airport_name"] = "", ["terminal"] = "" };
                    corrected["flight_duration_minutes"] = 0;
                    corrected["ground_time_minutes"] = 0;
                    corrected["equipment_code"] = string.IsNullOrEmpty(leg.Equipment) ? segEquipCode : leg.Equipment;
                    corrected["equipment_name"] = "";
                    corrected["meal_codes"] = !string.IsNullOrEmpty(leg.MealCode) ? new JArray(leg.MealCode) : new JArray();
                    if (!string.IsNullOrEmpty(leg.MealDescription))
                        corrected["meal_description"] = leg.MealDescription;
                    if (!string.IsNullOrEmpty(leg.OtherServices))
                        corrected["other_services"] = leg.OtherServices;
                    corrected["domestic_or_international"] = "";

                    rebuilt.Add(corrected);
                }
            }
            return rebuilt;
        }

        /// <summary>
        /// Clamps the length so a short string gives a shorter result instead of throwing. For
        /// example, "ABCDE" from 3 for 5 gives "DE", and a start at or past the end gives "".
        /// </summary>
        private static string SafeSubstring(string s, int start, int length)
        {
            if (s == null || start >= s.Length) return "";
            if (start + length > s.Length) length = s.Length - start;
            return s.Substring(start, length);
        }

        /// <summary>
        /// A null location still gives a complete object with empty strings and is_airport false,
        /// so every leg endpoint has the same set of keys.
        /// </summary>
        private JObject BuildLocation(IataLocation location, string terminal)
        {
            return new JObject
            {
                ["code"] = location?.Code ?? "",
                ["city_name"] = location?.CityName ?? "",
                ["airport_name"] = location?.Name ?? "",
                ["country_code"] = location?.CountryCode ?? "",
                ["country_name"] = location?.CountryName ?? "",
                ["is_airport"] = location != null && location.IsAirport,
                ["terminal"] = terminal ?? ""
            };
        }

        /// <summary>
        /// Gives the record locator of the first vendor whose code equals the carrier code exactly,
        /// case-sensitive. A null list, empty carrier or no match gives "".
        /// </summary>
        private string GetVendorLocator(ReadOnlyCollection<BookingFileVendorLocator> vendorLocators, string carrierCode)
        {
            if (vendorLocators == null || string.IsNullOrEmpty(carrierCode)) return "";
            var locator = vendorLocators.FirstOrDefault(v => v.Vendor?.Code == carrierCode);
            return locator?.RecordLocator ?? "";
        }

        /// <summary>
        /// Entries that are null or have no vendor are skipped. Null codes and locators become ""
        /// so every element has both keys.
        /// </summary>
        private JArray ExtractVendorLocators()
        {
            var vendorLocators = new JArray();
            var locators = bookingFile.VendorLocators;
            if (locators == null) return vendorLocators;

            foreach (var v in locators)
            {
                if (v == null || v.Vendor == null) continue;
                vendorLocators.Add(new JObject
                {
                    ["vendor_code"] = v.Vendor.Code ?? "",
                    ["record_locator"] = v.RecordLocator ?? ""
                });
            }
            return vendorLocators;
        }

        /// <summary>
        /// Gives the first booking-file address flagged as a To address. An empty list, or one with
        /// no such flag, gives "".
        /// </summary>
        private string GetPassengerEmail(Person p)
        {
            var emails = bookingFile.EmailAddresses;
            if (emails != null && emails.Count > 0)
            {
                var email = emails.FirstOrDefault(e => e.IsToAddress);
                return email?.Address ?? "";
            }
            return "";
        }

        private string GetPassengerPhone(Person p) { return ""; }
        private string GetTicketTimeLimit() { return ""; }

        /// <summary>
        /// Reads the passenger's TicketInfo XML and returns the allowance count joined to its
        /// indicator, so a count of "2" and an indicator of "P" give "2P". Any failure is recorded
        /// with AddWarning and gives "", so baggage is never fatal to extraction.
        /// </summary>
        private string GetBaggageFromTicketInfo(GalileoDesktopFactory factory, Person passenger, AirSegment segment)
        {
            if (factory == null || passenger == null || segment == null) return "";
            try
            {
                XmlDocument doc = GetTicketInfoXml(factory, passenger.PassengerNumber);
                if (doc == null) return "";

                string segOrigin = segment.Origin?.Code ?? "";
                string segDest = segment.Destination?.Code ?? "";
                string segCarrier = segment.Carrier?.Code ?? "";
                // Dt in the XML is compared as a plain string, so it must hold the same yyyyMMdd
                // form that this line produces.
                string segDate = segment.StartDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

                // First pass: date, carrier and both airports must all match, which picks the
                // right record when the same city pair is flown more than once.
                XmlNodeList segList = doc.GetElementsByTagName("AirSegInfo");
                foreach (XmlNode node in segList)
                {
                    string date = "", air = "", start = "", end = "", allowCnt = "", allowInd = "";
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        switch (child.LocalName)
                        {
                            case "Dt": date = child.InnerText; break;
                            case "AirV": air = child.InnerText; break;
                            case "StartAirp": start = child.InnerText; break;
                            case "EndAirp": end = child.InnerText; break;
                            case "AllowCnt": allowCnt = child.InnerText; break;
                            case "AllowInd": allowInd = child.InnerText; break;
                        }
                    }

                    if (date == segDate && air.Equals(segCarrier, StringComparison.OrdinalIgnoreCase) &&
                        start.Equals(segOrigin, StringComparison.OrdinalIgnoreCase) &&
                        end.Equals(segDest, StringComparison.OrdinalIgnoreCase))
                    {
                        // A record that matches but has no allowance does not end the search.
                        // Later records and the fallback pass are still tried.
                        string bag = (allowCnt + allowInd).Trim();
                        if (!string.IsNullOrEmpty(bag)) return bag;
                    }
                }

                // Second pass, reached only when no strict match gave an allowance. It matches on
                // airports alone, so a date or carrier that differs in the ticket data still finds
                // the allowance.
                foreach (XmlNode node in segList)
                {
                    string start = "", end = "", allowCnt = "", allowInd = "";
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        switch (child.LocalName)
                        {
                            case "StartAirp": start = child.InnerText; break;
                            case "EndAirp": end = child.InnerText; break;
                            case "AllowCnt": allowCnt = child.InnerText; break;
                            case "AllowInd": allowInd = child.InnerText; break;
                        }
                    }
                    if (start.Equals(segOrigin, StringComparison.OrdinalIgnoreCase) &&
                        end.Equals(segDest, StringComparison.OrdinalIgnoreCase))
                    {
                        string bag = (allowCnt + allowInd).Trim();
                        if (!string.IsNullOrEmpty(bag)) return bag;
                    }
                }
            }
            catch (Exception ex)
            {
                AddWarning("baggage", "GetBaggageFromTicketInfo failed for pax " + passenger.PassengerNumber + " seg " + segment.SegmentNumber + ": " + ex.Message,
                    new { Pax = passenger.PassengerNumber, Seg = segment.SegmentNumber }, ex);
            }
            return "";
        }

        // Raw TicketInfoDisplay XML keyed by passenger number; only passengers with a cached document appear.
        public Dictionary<int, string> GetTicketInfoXmlByPassenger()
        {
            var result = new Dictionary<int, string>();
            foreach (var kvp in ticketInfoCache)
            {
                if (kvp.Value != null) result[kvp.Key] = kvp.Value.OuterXml;
            }
            return result;
        }

        /// <summary>
        /// Scans for the transaction only on the first call. The probed flag is set before
        /// scanning, so a null result (nothing installed) is also cached and never retried. The
        /// lock stops concurrent first callers from scanning twice or logging twice.
        /// </summary>
        internal static string ResolveTicketInfoTransaction()
        {
            lock (ticketInfoTxnLock)
            {
                if (ticketInfoTxnProbed) return resolvedTicketInfoTxn;
                ticketInfoTxnProbed = true;
                resolvedTicketInfoTxn = ProbeTicketInfoTransaction();
                DiagnosticLog.Info("ticketInfoTxn", new
                {
                    Resolved = resolvedTicketInfoTxn,
                    Preferred = PreferredTicketInfoTransaction,
                    PreferredUsed = PreferredTicketInfoTransaction.Equals(resolvedTicketInfoTxn, StringComparison.OrdinalIgnoreCase),
                    Catalog = probedTicketInfoCatalog,
                    SearchPaths = probedDflDirs
                });
                return resolvedTicketInfoTxn;
            }
        }

        internal static string TicketInfoDflSearchPaths()
        {
            // Forces the one-time probe, because probedDflDirs is only filled as a side effect of
            // ProbeTicketInfoTransaction.
            ResolveTicketInfoTransaction();
            return probedDflDirs;
        }

        /// <summary>
        /// Lists the installed definition files that match the ticket-info prefix, records the
        /// folders searched and the names found for diagnostics, then picks one name: the preferred
        /// one if present, otherwise the one with the highest numeric suffix.
        /// </summary>
        private static string ProbeTicketInfoTransaction()
        {
            var found = new List<string>();
            var searchedDirs = new List<string>();
            var seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // On a 32-bit system both special folders can resolve to the same path. seenDirs makes
            // sure that path is scanned and listed only once.
            foreach (var sf in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                var d = Environment.GetFolderPath(sf) + "\\Common Files\\Galileo International Shared\\UtaDAA\\DFL";
                if (!seenDirs.Add(d)) continue;
                searchedDirs.Add(d);
                try
                {
                    // A missing folder or a failed scan just adds nothing for that folder, so the
                    // other folder is still searched.
                    if (!Directory.Exists(d)) continue;
                    foreach (var full in Directory.GetFiles(d, TicketInfoDflPrefix + "*.dfl"))
                    {
                        var name = Path.GetFileNameWithoutExtension(full);
                        if (!found.Contains(name, StringComparer.OrdinalIgnoreCase)) found.Add(name);
                    }
                }
                catch (Exception ex) { DiagnosticLog.Warn("ticketInfoTxn", "DFL scan failed for " + d + ": " + ex.Message); }
            }
            // The sort only orders the catalog string for the log. Which name is chosen does not
            // depend on list order.
            probedDflDirs = string.Join(" OR ", searchedDirs.ToArray());
            found.Sort(StringComparer.OrdinalIgnoreCase);
            probedTicketInfoCatalog = string.Join(", ", found.ToArray());
            if (found.Count == 0) return null;
            foreach (var n in found)
                if (PreferredTicketInfoTransaction.Equals(n, StringComparison.OrdinalIgnoreCase)) return PreferredTicketInfoTransaction;
            string best = null;
            int bestNum = int.MinValue;
            foreach (var n in found)
            {
                int x;
                // A suffix that is not a number counts as -1. So for suffixes 2, 10 and a
                // non-number, the name ending 10 wins because 10 > 2 > -1, compared as numbers
                // rather than text. Equal numbers are settled by the ordinally larger name.
                if (!int.TryParse(n.Substring(TicketInfoDflPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out x)) x = -1;
                if (best == null || x > bestNum || (x == bestNum && string.CompareOrdinal(n, best) > 0)) { best = n; bestNum = x; }
            }
            return best;
        }

        /// <summary>
        /// Same once-per-process pattern as ResolveTicketInfoTransaction, with its own lock and
        /// flags, so each resolver probes on its own. A null result is cached as well.
        /// </summary>
        internal static string ResolveETicketRetrievalTransaction()
        {
            lock (etrTxnLock)
            {
                if (etrTxnProbed) return resolvedEtrTxn;
                etrTxnProbed = true;
                resolvedEtrTxn = ProbeDflTransaction(ETicketRetrievalDflPrefix, PreferredETicketRetrievalTransaction);
                DiagnosticLog.Info("eticketRetrievalTxn", new { Resolved = resolvedEtrTxn, Preferred = PreferredETicketRetrievalTransaction });
                return resolvedEtrTxn;
            }
        }

        /// <summary>
        /// Same selection rules as ProbeTicketInfoTransaction, but the prefix and preferred name
        /// come in as parameters, and no search paths or catalog are recorded.
        /// </summary>
        private static string ProbeDflTransaction(string prefix, string preferred)
        {
            var found = new List<string>();
            var seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sf in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                var d = Environment.GetFolderPath(sf) + "\\Common Files\\Galileo International Shared\\UtaDAA\\DFL";
                if (!seenDirs.Add(d)) continue;
                try
                {
                    if (!Directory.Exists(d)) continue;
                    foreach (var full in Directory.GetFiles(d, prefix + "*.dfl"))
                    {
                        var name = Path.GetFileNameWithoutExtension(full);
                        if (!found.Contains(name, StringComparer.OrdinalIgnoreCase)) found.Add(name);
                    }
                }
                catch (Exception ex) { DiagnosticLog.Warn("dflProbe", "DFL scan failed for " + d + ": " + ex.Message); }
            }
            if (found.Count == 0) return null;
            foreach (var n in found)
                if (preferred.Equals(n, StringComparison.OrdinalIgnoreCase)) return preferred;
            string best = null;
            int bestNum = int.MinValue;
            foreach (var n in found)
            {
                int x;
                if (!int.TryParse(n.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out x)) x = -1;
                if (best == null || x > bestNum || (x == bestNum && string.CompareOrdinal(n, best) > 0)) { best = n; bestNum = x; }
            }
            return best;
        }

        /// <summary>
        /// Looks for a remark that starts with "SPLIT PTY/" or "DIVIDED" and ends with a
        /// six-character alphanumeric locator after a slash. For example, "SPLIT PTY/XY12AB" gives
        /// "XY12AB". Text is trimmed and upper-cased first, so case does not matter.
        /// </summary>
        private string FindSplitOriginalLocator()
        {
            try
            {
                var remarks = bookingFile.Remarks;
                if (remarks == null) return null;
                foreach (var r in remarks)
                {
                    var text = (r.Text ?? "").Trim().ToUpperInvariant();
                    if (text.StartsWith("SPLIT PTY/", StringComparison.Ordinal) || text.StartsWith("DIVIDED", StringComparison.Ordinal))
                    {
                        var m = Regex.Match(text, @"/([A-Z0-9]{6})\s*$");
                        // A remark that names this booking's own locator is ignored, so only a
                        // different, related locator is returned.
                        if (m.Success && !m.Groups[1].Value.Equals(bookingFile.RecordLocator ?? "", StringComparison.OrdinalIgnoreCase))
                            return m.Groups[1].Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures reading remarks are logged and treated as "no split remark found".
                DiagnosticLog.Warn("splitLocator", "Could not read split remark: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Reading the split flag can throw, so an error is logged and counted as not split rather
        /// than stopping extraction.
        /// </summary>
        private static bool SafeIsSplit(BookingFile bf)
        {
            try { return bf != null && bf.BookingFileIsSplit; }
            catch (Exception ex) { DiagnosticLog.Warn("splitFlag", "Could not read BookingFileIsSplit: " + ex.Message); return false; }
        }

        /// <summary>
        /// Computed once per extractor and cached in the nullable field. The booking-file flag
        /// decides; a split remark alone does not. Later changes to bookingFile are not picked up.
        /// </summary>
        private bool IsDividedBooking()
        {
            if (!isDividedBooking.HasValue)
                isDividedBooking = SafeIsSplit(bookingFile);
            return isDividedBooking.Value;
        }
    }
}
