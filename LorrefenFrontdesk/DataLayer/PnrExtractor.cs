using System;
using System.Collections.Generic;
using System.Linq;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Travelport.Smartpoint.Helpers.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrefen.Frontdesk.Common;
using Lorrefen.TravMis.Common;

namespace Lorrefen.Frontdesk.DataLayer
{
    /// <summary>
    /// Extracts structured data from an open BookingFile into a JSON payload.
    ///
    /// This is a read-only extraction - nothing in the PNR is modified.
    ///
    /// Data source: BookingFile collections (AirSegments, Passengers, Remarks,
    /// SeatAllocations, VendorLocators). Terminal names come from the Galileo
    /// TerminalHistoryGrid response, applied via GalileoDesktopFactory.SetSegmentDetails().
    ///
    /// Schema v5.0 - 2026-04-26-sprint-review-hardening-v10.
    /// </summary>
    internal partial class PnrExtractor
    {
        private readonly BookingFile bookingFile;
        private readonly Utils utils;
        private BookingFile enrichedBookingFile;

        // v5.0: caches for the per-segment TerminalHistoryGrid response (terminal
        // per direction per leg), the InquireItinTransaction response (duration,
        // miles, transitTime per leg), and the parsed TicketInfoDisplay_11
        // response (couponInfo with cloudAttributes). Each is keyed by
        // SegmentNumber and populated on first access so repeated walks during
        // the same Extract() call don't pay the round-trip cost.
        private const string TicketInfoDflPrefix       = "TicketInfoDisplay_";
        private const string PreferredTicketInfoTransaction = "TicketInfoDisplay_11";
        private static bool ticketInfoTxnProbed;
        private static string resolvedTicketInfoTxn;
        private const string ETicketRetrievalDflPrefix = "ETicketRetrieval_";
        private const string PreferredETicketRetrievalTransaction = "ETicketRetrieval_7";
        private static bool etrTxnProbed;
        private static string resolvedEtrTxn;
        private readonly Dictionary<int, ServiceInfo> serviceInfoCache    = new Dictionary<int, ServiceInfo>();
        private readonly Dictionary<int, JourneyMetrics> journeyMetricsCache = new Dictionary<int, JourneyMetrics>();
        private readonly Dictionary<int, System.Xml.XmlDocument> ticketInfoCache  = new Dictionary<int, System.Xml.XmlDocument>();
        private readonly Dictionary<int, Dictionary<int, TkneEntry>> tkneMapCache  = new Dictionary<int, Dictionary<int, TkneEntry>>();

        private bool? isDividedBooking = null;   // cached on first call

        // v5.0: collected non-fatal extraction problems. Surfaced in
        // extraction_warnings so downstream automation can tell a
        // successful "empty" result from a silently-failed GDS round trip.
        private readonly Newtonsoft.Json.Linq.JArray warnings = new Newtonsoft.Json.Linq.JArray();

        public PnrExtractor(BookingFile bookingFile, Utils utils)
        {
            this.bookingFile = bookingFile;
            this.utils = utils;
        }

        // -------------------------------------------------------------------
        // Warning collector — non-fatal GDS / extractor exceptions get
        // recorded here with enough context to diagnose.
        // -------------------------------------------------------------------
        private void AddWarning(string code, string message, object context, Exception ex = null)
        {
            var obj = new JObject();
            obj["code"]    = code;
            obj["message"] = message;
            if (context != null)
            {
                try   { obj["context"] = JToken.FromObject(context); }
                catch { obj["context"] = context.ToString(); }
            }
            warnings.Add(obj);
            if (ex != null) DiagnosticLog.Warn(code, message, new { context, error = ex.Message });
            else            DiagnosticLog.Warn(code, message, context);
        }

        /// <summary>
        /// Extracts all PNR data and returns it as a JSON object.
        /// </summary>
        public JObject Extract()
        {
            JObject root = new JObject();

            // Root envelope
            root["schema_version"] = "5.0";
            root["request_id"] = Guid.NewGuid().ToString();

            // PNR data
            JObject pnr = new JObject();
            pnr["record_locator"] = bookingFile.RecordLocator ?? "";
            pnr["gds_system"] = "TRAVELPORT";
            pnr["pcc"] = utils.AgencyPCC ?? "";
            pnr["booking_date"] = bookingFile.CreationDate.ToString("yyyy-MM-ddTHH:mm:ss");
            pnr["ticket_time_limit"] = GetTicketTimeLimit();

            // Extract all sections
            pnr["passengers"] = ExtractPassengers();
            pnr["air_segments"] = ExtractAirSegments();
            pnr["hotel_segments"] = ExtractHotelSegments();
            pnr["car_segments"] = ExtractCarSegments();
            pnr["other_segments"] = ExtractOtherSegments();
            pnr["tickets"] = ExtractTickets();
            pnr["remarks"] = ExtractRemarks();
            pnr["vendor_locators"] = ExtractVendorLocators();

            root["pnr"] = pnr;

            // Agency info
            root["agency"] = ExtractAgency();

            // v5.0: attach collected extraction warnings only if any exist, so
            // the happy-path PNR stays cleanly shaped.
            root["extractor_build"] = "2026-04-26-sprint-review-hardening-v10";
            if (warnings.Count > 0) root["extraction_warnings"] = warnings;

            return root;
        }

        // ============================================================
        //  Passengers
        // ============================================================
        private JArray ExtractPassengers()
        {
            JArray result = new JArray();
            var passengers = bookingFile.Passengers;
            if (passengers == null) return result;

            foreach (var p in passengers)
            {
                // Skip Galileo's internal "placeholder" Person records.
                // Travel Builder (and other code paths) sometimes create a
                // Person object that's just an email or phone holder — it has
                // PassengerNumber=0 and an empty name, and it isn't a real
                // traveller in the rendered PNR.
                if (!IsRealPassenger(p)) continue;
                JObject po = new JObject();
                po["passenger_number"] = p.PassengerNumber;
                po["first_name"] = p.FirstName ?? "";
                po["last_name"] = p.LastName ?? "";
                po["prefix"] = p.Prefix ?? "";
                po["passenger_type"] = p.PassengerType.ToString();
                po["nationality"] = "";  // Not directly exposed
                po["email"] = GetPassengerEmail(p);
                po["phone"] = GetPassengerPhone(p);
                // FQTV / loyalty cards. Surfaces every FrequentFlyer card the
                // agent typed against this passenger.
                // Empty array if no cards recorded.
                po["frequent_flyer_cards"] = ExtractFrequentFlyerCards(p);
                result.Add(po);
            }
            return result;
        }

        /// <summary>
        /// Pulls every Person.FrequentFlyerCards entry into a list of
        /// {airline_code, number} objects. Skips cards with both an empty
        /// airline code and an empty number — Galileo serializes these as
        /// empty Collection items at times and downstream rule evaluation
        /// would otherwise see a phantom card.
        /// </summary>
        private static JArray ExtractFrequentFlyerCards(Person p)
        {
            var arr = new JArray();
            if (p == null) return arr;

            var cards = p.FrequentFlyerCards;
            if (cards == null) return arr;

            foreach (var ff in cards)
            {
                if (ff == null) continue;
                string airline = (ff.Airline != null) ? (ff.Airline.Code ?? "") : "";
                string number  = ff.Number ?? "";
                if (string.IsNullOrEmpty(airline) && string.IsNullOrEmpty(number)) continue;

                var entry = new JObject();
                entry["airline_code"] = airline;
                entry["number"]       = number;
                arr.Add(entry);
            }
            return arr;
        }

        /// <summary>
        /// True if this Person is a real traveller, false if it's an artifact
        /// of Travel Builder (or similar) that Galileo creates internally.
        /// Galileo's artifact Persons have PassengerNumber=0 or an empty name.
        /// Checking PassengerNumber first is the cleanest signal — that field is
        /// always positive for true pax.
        /// </summary>
        private static bool IsRealPassenger(Person p)
        {
            if (p == null) return false;
            if (p.PassengerNumber <= 0) return false;

            // Belt-and-suspenders: also reject if name is entirely empty,
            // which would happen for passengers we couldn't render properly.
            if (string.IsNullOrEmpty(p.LastName) && string.IsNullOrEmpty(p.FirstName))
                return false;

            return true;
        }

        // ============================================================
        //  Air Segments
        // ============================================================
        /// <summary>
        /// Extracts air segments from the PNR.
        /// BookingFile.AirSegments is already a ReadOnlyCollection, so we iterate directly.
        /// We also apply per-segment terminal names via GalileoDesktopFactory.SetSegmentDetails().
        /// </summary>
        private JArray ExtractAirSegments()
        {
            JArray result = new JArray();

            var segments = bookingFile.AirSegments;
            if (segments == null) return result;

            // Get supplementary collections from BookingFile
            var seatAllocations = bookingFile.SeatAllocations;
            var vendorLocators = bookingFile.VendorLocators;

            // Get the Galileo-specific factory for TerminalHistoryGrid access.
            // GalileoDesktopFactory extends GalileoXMLFactory which extends CommunicationFactory.
            var galileoFactory = UIHelper.Instance.CurrentTEControl.Connection.CommunicationFactory as GalileoDesktopFactory;

            // Build coupon status by segment from the already-open BF, across
            // every ticket on the booking. See BuildCouponStatusBySegmentAllTickets.
            var couponStatusBySegment = BuildCouponStatusBySegmentAllTickets(galileoFactory);

            foreach (AirSegment seg in segments)
            {
                JObject segObj = new JObject();

                segObj["segment_number"] = seg.SegmentNumber;
                string carrierCode = seg.Carrier != null ? (seg.Carrier.Code ?? "") : "";
                segObj["carrier_code"] = carrierCode;
                segObj["carrier_name"] = seg.Carrier != null ? (seg.Carrier.Name ?? "") : "";
                segObj["flight_number"] = seg.FlightNumber.ToString();
                // Smartpoint logo URL — computed from carrier code. Lets HTML
                // rule templates render <img class="airline-logo"> directly
                // without each rule having to repeat the URL pattern. Empty
                // string for null-carrier segments.
                if (!string.IsNullOrEmpty(carrierCode))
                {
                    try
                    {
                        segObj["logo_url"] = UIHelper.GetAirlineLogoUrl(carrierCode, true) ?? "";
                    }
                    catch
                    {
                        segObj["logo_url"] = "";
                    }
                }
                else
                {
                    segObj["logo_url"] = "";
                }
                segObj["booking_class"] = seg.BookingClass ?? "";
                // v5.0: contract uses status_code.
                // SegmentStatusCode is the canonical Travelport field ("HK", "TK", "UN", "NO", etc.).
                segObj["status_code"] = seg.SegmentStatusCode ?? "";
                segObj["coupon_status"] = couponStatusBySegment.ContainsKey(seg.SegmentNumber) ? couponStatusBySegment[seg.SegmentNumber] : "";
                segObj["operated_by"] = seg.OperatedBy != null ? seg.OperatedBy.Code : null;
                // Operating flight label read directly from the segment during extraction.
                segObj["operating_flight_name"] = seg.OperatingFlightName;
                segObj["is_codeshare"] = (seg.OperatedBy != null && (seg.Carrier == null || seg.OperatedBy.Code != seg.Carrier.Code));

                // Populate per-leg terminal/booking_class data from TerminalHistoryGrid.
                //
                // GalileoDesktopFactory.SetSegmentDetails() calls InquireTerminalHistoryGridTransaction
                // which returns TerminalHistory data. The result is applied to the AirSegment's
                // TD objects: ts/te for terminals, bkccd for booking class, canChange for host change,
                // and new legs when the "change only hostSegmentRef" flag is not set.
                if (galileoFactory != null)
                {
                    try
                    {
                        galileoFactory.SetSegmentDetails(seg);
                    }
                    catch (Exception ex)
                    {
                        AddWarning("setSegmentDetails",
                            "SetSegmentDetails failed for segment " + seg.SegmentNumber + ": " + ex.Message,
                            new { segmentNumber = seg.SegmentNumber }, ex);
                    }
                }

                // Terminal resolution — prefer leg-level terminals over
                // segment-level terminals: the first leg's origin terminal
                // and the last leg's destination terminal win when present.
                // Falls back to segment-level only if the leg value is empty.
                string finalOriginTerminal = seg.OriginTerminal ?? "";
                string finalDestTerminal   = seg.DestinationTerminal ?? "";
                if (seg.Legs != null && seg.Legs.Count > 0)
                {
                    var firstLeg = seg.Legs.First();
                    var lastLeg  = seg.Legs.Last();
                    if (!string.IsNullOrEmpty(firstLeg.OriginTerminal))
                        finalOriginTerminal = firstLeg.OriginTerminal;
                    if (!string.IsNullOrEmpty(lastLeg.DestinationTerminal))
                        finalDestTerminal = lastLeg.DestinationTerminal;
                }
                segObj["origin"] = BuildLocation(seg.Origin, finalOriginTerminal);
                segObj["destination"] = BuildLocation(seg.Destination, finalDestTerminal);
                segObj["departure"] = seg.StartDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                segObj["arrival"] = seg.EndDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                // flight_duration_minutes — summed from AirSegment.Legs when
                // available. Falls back to the segment Duration when the
                // legs give no time.
                TimeSpan totalFlightTime = TimeSpan.Zero;
                if (seg.Legs != null && seg.Legs.Count > 0)
                {
                    foreach (var l in seg.Legs)
                        totalFlightTime += l.FlightDuration;
                }
                if (totalFlightTime == TimeSpan.Zero) totalFlightTime = seg.Duration;
                segObj["flight_duration_minutes"] = totalFlightTime.TotalMinutes;
                segObj["flown_miles"] = 0; // Updated below from JourneyMetrics if collected.

                // Equipment from legs if available, else from segment
                string segEquipCode = "";
                string segEquipName = "";
                if (seg.Legs != null && seg.Legs.Count > 0)
                {
                    var firstLeg = seg.Legs.First();
                    if (firstLeg.Equipment != null)
                    {
                        segEquipCode = firstLeg.Equipment.Code ?? "";
                        segEquipName = firstLeg.Equipment.ShortName ?? firstLeg.Equipment.Name ?? "";
                    }
                }
                if (string.IsNullOrEmpty(segEquipCode) && seg.EquipmentType != null)
                {
                    segEquipCode = seg.EquipmentType.Code ?? "";
                    segEquipName = seg.EquipmentType.Name ?? "";
                }
                segObj["equipment_code"] = segEquipCode;

                // Vendor locator
                segObj["vendor_locator"] = GetVendorLocator(vendorLocators, seg.Carrier != null ? seg.Carrier.Code : null);

                segObj["legs"] = ExtractLegs(seg, segEquipCode, segEquipName);

                // v5.0: fetch the parsed service info and journey metrics for
                // this segment, then fold them into the existing leg objects.
                try
                {
                    ServiceInfo si = null;
                    JourneyMetrics jm = null;
                    if (galileoFactory != null)
                    {
                        si = GetSegmentServiceInfo(galileoFactory, seg.SegmentNumber);
                        jm = GetJourneyMetrics(galileoFactory, seg.SegmentNumber);
                        // Choose the better leg source. The TerminalHistoryGrid
                        // primary path (AirSegment.Legs after SetSegmentDetails)
                        // can return fewer legs than the journey really has.
                        // If the fallback returned more legs than ExtractLegs
                        // did, rebuild from leg metrics; otherwise apply
                        // metrics onto the existing leg objects as before.
                        int primaryLegCount = ((JArray)segObj["legs"]).Count;
                        int fallbackLegCount = Math.Max(si != null ? si.Legs.Count : 0,
                                                       jm != null ? jm.LegMetrics.Count : 0);
                        if (fallbackLegCount > 1 && fallbackLegCount > primaryLegCount)
                        {
                            segObj["legs"] = RebuildLegsFromTerminalData(si, jm, segEquipCode);
                        }
                        else
                        {
                            if (si != null) ApplyServiceInfoToLegs((JArray)segObj["legs"], si);
                            if (jm != null) ApplyJourneyMetricsToLegs((JArray)segObj["legs"], jm);
                        }

                        // Promote leg-0 equipment onto the top-level segment
                        // if the segment's own TD value was missing.
                        if (si != null)
                        {
                            if (string.IsNullOrEmpty(segObj["equipment_code"] != null ? segObj["equipment_code"].ToString() : "")
                                && si.Legs.Count > 0 && !string.IsNullOrEmpty(si.Legs[0].Equipment))
                                segObj["equipment_code"] = si.Legs[0].Equipment;
                        }
                        if (jm != null)
                        {
                            if (jm.FlownMiles > 0) segObj["flown_miles"] = jm.FlownMiles;
                            int totalLegMinutes = jm.LegMetrics.Sum(l => l.FlyTimeMinutes);
                            if (totalLegMinutes > 0) segObj["flight_duration_minutes"] = totalLegMinutes;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AddWarning("terminalEnrichment",
                        "Terminal enrichment failed for segment " + seg.SegmentNumber + ": " + ex.Message,
                        new { segmentNumber = seg.SegmentNumber }, ex);
                }

                // Passenger-level details (seat, FF, ticket) and per-segment remarks.
                segObj["passenger_details"] = ExtractPassengerDetails(seg, seatAllocations, galileoFactory);
                segObj["remarks"] = ExtractSegmentRemarks(seg.SegmentNumber);

                result.Add(segObj);
            }

            return result;
        }

        private JArray ExtractLegs(AirSegment segment, string segEquipCode, string segEquipName)
        {
            JArray legs = new JArray();

            if (segment.Legs != null && segment.Legs.Count > 0)
            {
                foreach (var leg in segment.Legs)
                {
                    JObject legObj = new JObject();
                    legObj["origin"] = new JObject
                    {
                        ["code"] = leg.Origin != null ? (leg.Origin.Code ?? "") : "",
                        ["city_name"] = leg.Origin != null ? (leg.Origin.CityName ?? "") : "",
                        ["country_code"] = leg.Origin != null ? (leg.Origin.CountryCode ?? "") : "",
                        ["country_name"] = leg.Origin != null ? (leg.Origin.CountryName ?? "") : "",
                        ["airport_name"] = (leg.Origin != null && leg.Origin.IsAirport) ? (leg.Origin.Name ?? "") : "",
                        ["terminal"] = leg.OriginTerminal ?? ""
                    };
                    legObj["destination"] = new JObject
                    {
                        ["code"] = leg.Destination != null ? (leg.Destination.Code ?? "") : "",
                        ["city_name"] = leg.Destination != null ? (leg.Destination.CityName ?? "") : "",
                        ["country_code"] = leg.Destination != null ? (leg.Destination.CountryCode ?? "") : "",
                        ["country_name"] = leg.Destination != null ? (leg.Destination.CountryName ?? "") : "",
                        ["airport_name"] = (leg.Destination != null && leg.Destination.IsAirport) ? (leg.Destination.Name ?? "") : "",
                        ["terminal"] = leg.DestinationTerminal ?? ""
                    };
                    legObj["flight_duration_minutes"] = leg.FlightDuration.TotalMinutes;
                    legObj["ground_time_minutes"] = 0;

                    string legEquipCode = (leg.Equipment != null ? (leg.Equipment.Code ?? "") : "");
                    string legEquipName = (leg.Equipment != null ? (leg.Equipment.ShortName ?? leg.Equipment.Name ?? "") : "");
                    legObj["equipment_code"] = !string.IsNullOrEmpty(legEquipCode) ? legEquipCode : segEquipCode;
                    legObj["equipment_name"] = !string.IsNullOrEmpty(legEquipName) ? legEquipName : segEquipName;

                    legObj["meal_codes"] = new JArray();
                    legObj["domestic_or_international"] = "";

                    legs.Add(legObj);
                }
            }
            else
            {
                // Fallback: single leg from segment-level data
                JObject leg = new JObject();
                leg["origin"] = new JObject
                {
                    ["code"] = segment.Origin != null ? (segment.Origin.Code ?? "") : "",
                    ["city_name"] = segment.Origin != null ? (segment.Origin.CityName ?? "") : "",
                    ["country_code"] = segment.Origin != null ? (segment.Origin.CountryCode ?? "") : "",
                    ["country_name"] = segment.Origin != null ? (segment.Origin.CountryName ?? "") : "",
                    ["airport_name"] = (segment.Origin != null && segment.Origin.IsAirport) ? (segment.Origin.Name ?? "") : "",
                    ["terminal"] = segment.OriginTerminal ?? ""
                };
                leg["destination"] = new JObject
                {
                    ["code"] = segment.Destination != null ? (segment.Destination.Code ?? "") : "",
                    ["city_name"] = segment.Destination != null ? (segment.Destination.CityName ?? "") : "",
                    ["country_code"] = segment.Destination != null ? (segment.Destination.CountryCode ?? "") : "",
                    ["country_name"] = segment.Destination != null ? (segment.Destination.CountryName ?? "") : "",
                    ["airport_name"] = (segment.Destination != null && segment.Destination.IsAirport) ? (segment.Destination.Name ?? "") : "",
                    ["terminal"] = segment.DestinationTerminal ?? ""
                };
                leg["flight_duration_minutes"] = segment.Duration.TotalMinutes;
                leg["ground_time_minutes"] = 0;
                leg["equipment_code"] = segEquipCode;
                leg["equipment_name"] = segEquipName;
                leg["meal_codes"] = new JArray();
                leg["domestic_or_international"] = "";
                legs.Add(leg);
            }

            return legs;
        }
    }
}
