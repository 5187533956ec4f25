/*
 * Builds one JSON document from the booking passed to the constructor. Extract creates the root
 * and the pnr object, then calls one builder per section in a fixed order; each builder returns a
 * string or JArray read from the same BookingFile. Air segments take the longest path: basic
 * fields, then legs, then optional enrichment through the connection's communication factory, then
 * per-passenger seat, baggage, e-ticket and special-request details. Non-fatal failures from any
 * builder go through AddWarning into one shared warnings array. Extract attaches that array only
 * after every builder has run, and warnings keep accumulating for as long as the instance lives.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Lorrefen.TravMis.Common;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Travelport.Smartpoint.Helpers.UI;

namespace Lorrefen.TravMis.DataLayer
{
    internal partial class PnrExtractor
    {
        /// <summary>
        /// Set once by the constructor and read by every builder. The constructor does no null
        /// check, so a null booking fails at the first property access in Extract.
        /// </summary>
        private readonly BookingFile bookingFile;
        private readonly Utils utils;
        private bool? isDividedBooking;
        private BookingFile enrichedBookingFile;
        private readonly Dictionary<int, ServiceInfo> serviceInfoCache = new Dictionary<int, ServiceInfo>();
        private readonly Dictionary<int, JourneyMetrics> journeyMetricsCache = new Dictionary<int, JourneyMetrics>();
        private readonly Dictionary<int, System.Xml.XmlDocument> ticketInfoCache = new Dictionary<int, System.Xml.XmlDocument>();
        private readonly Dictionary<int, Dictionary<int, TkneEntry>> tkneMapCache = new Dictionary<int, Dictionary<int, TkneEntry>>();
        /// <summary>
        /// The single collection point for AddWarning. Extract only reads it after all sections are
        /// built, so warnings raised anywhere in the pass, including by ExtractAgency, reach the
        /// output.
        /// </summary>
        private readonly JArray warnings = new JArray();

        // TicketInfoDisplay transaction is useful for baggage/e-ticket/SSR lookups, but customised
        // workstations may allow a different TI_nn transaction. Resolve lazily instead of probing
        // on every module load; the extraction still succeeds with no baggage if no allowed TI exists.
        private const string TicketInfoDflPrefix = "TicketInfoDisplay_";
        private const string PreferredTicketInfoTransaction = "TicketInfoDisplay_11";
        /// <summary>
        /// Being static, this flag and the resolved transaction name are shared by every extractor
        /// instance in the process, not reset per booking.
        /// </summary>
        private static bool ticketInfoTxnProbed = false;
        private static string resolvedTicketInfoTxn = null;

        // ETicketRetrieval (ETR_nn) carries per-passenger e-ticket numbers, seat and special
        // request details for a booking. It is the second option for apps whose workstation allows
        // TK TL but not the richer TicketInfoDisplay transaction. Resolve lazily; missing => "".
        private const string ETicketRetrievalDflPrefix = "ETicketRetrieval_";
        private const string PreferredETicketRetrievalTransaction = "ETicketRetrieval_7";
        /// <summary>
        /// Static like the TicketInfoDisplay pair above, so the probe state persists across
        /// instances for the life of the process.
        /// </summary>
        private static bool etrTxnProbed = false;
        private static string resolvedEtrTxn = null;

        public PnrExtractor(BookingFile bookingFile, Utils utils)
        {
            this.bookingFile = bookingFile;
            this.utils = utils;
        }

        /// <summary>
        /// Log a non-fatal extraction problem. The warning shows up in the log file AND is attached
        /// to the entry-level document so the caller gets a silently-missing detail flagged instead
        /// of discovered months later.
        /// </summary>
        private void AddWarning(string code, string message, object context, Exception ex = null)
        {
            // The warning always carries code and message; context is added only when non-null,
            // and the exception never appears in the JSON beyond whatever the caller already put
            // into message.
            var warning = new JObject();
            warning["code"] = code;
            warning["message"] = message;
            if (context != null)
            {
                // Anonymous objects such as new { segmentNumber = 3 } serialize to
                // {"segmentNumber":3}. If serialization throws, the context's ToString text is
                // stored instead, so the warning itself is never dropped.
                try
                {
                    warning["context"] = JToken.FromObject(context);
                }
                catch
                {
                    warning["context"] = context.ToString();
                }
            }
            warnings.Add(warning);

            // With an exception, the log entry wraps the original context together with
            // ex.Message. Without one, the context is logged as given.
            if (ex != null)
            {
                DiagnosticLog.Warn(code, message, new { context = context, error = ex.Message });
            }
            else
            {
                DiagnosticLog.Warn(code, message, context);
            }
        }

        public JObject Extract()
        {
            // schema_version is a fixed string, and request_id is a new GUID on every call, so two
            // extractions of the same booking never produce identical documents.
            JObject root = new JObject();
            root["schema_version"] = "5.0";
            root["request_id"] = Guid.NewGuid().ToString();

            JObject pnr = new JObject();
            pnr["record_locator"] = bookingFile.RecordLocator ?? "";
            pnr["gds_system"] = "TRAVELPORT";
            pnr["pcc"] = utils.AgencyPCC ?? "";
            // Formatted with no time-zone offset, so consumers get the booking's clock value
            // exactly as the DateTime holds it.
            pnr["booking_date"] = bookingFile.CreationDate.ToString("yyyy-MM-ddTHH:mm:ss");
            pnr["ticket_time_limit"] = GetTicketTimeLimit();
            // The sections run in this order, and all of them add to the same warnings array.
            // Nothing here catches exceptions, so only failures handled inside a builder become
            // warnings; anything else ends Extract.
            pnr["passengers"] = ExtractPassengers();
            pnr["air_segments"] = ExtractAirSegments();
            pnr["hotel_segments"] = ExtractHotelSegments();
            pnr["car_segments"] = ExtractCarSegments();
            pnr["other_segments"] = ExtractOtherSegments();
            pnr["tickets"] = ExtractTickets();
            pnr["remarks"] = ExtractRemarks();
            pnr["vendor_locators"] = ExtractVendorLocators();

            root["pnr"] = pnr;
            root["agency"] = ExtractAgency();
            // This is a fixed build label, not derived from the booking.
            root["extractor_build"] = "2026-04-26-sprint-review-hardening-v10";
            // When nothing went wrong, the key is left out entirely rather than written as an
            // empty array, so consumers must treat a missing key as no warnings.
            if (warnings.Count > 0)
            {
                root["extraction_warnings"] = warnings;
            }
            return root;
        }

        // ========== PASSENGERS ==========

        private JArray ExtractPassengers()
        {
            // A null passenger collection yields an empty array rather than an error.
            JArray passengers = new JArray();
            System.Collections.ObjectModel.ReadOnlyCollection<Person> pnrPassengers = bookingFile.Passengers;
            if (pnrPassengers == null) return passengers;

            foreach (Person p in pnrPassengers)
            {
                // Skip non-passenger records (units, RIR, bare carriers, etc.)
                if (!IsRealPassenger(p)) continue;

                JObject paxObj = new JObject();
                paxObj["passenger_number"] = p.PassengerNumber;
                paxObj["first_name"] = p.FirstName ?? "";
                paxObj["last_name"] = p.LastName ?? "";
                paxObj["prefix"] = p.Prefix ?? "";
                paxObj["passenger_type"] = p.PassengerType.ToString();
                // Always written empty by this method.
                paxObj["nationality"] = "";
                paxObj["email"] = GetPassengerEmail(p);
                paxObj["phone"] = GetPassengerPhone(p);
                paxObj["frequent_flyer_cards"] = ExtractFrequentFlyerCards(p);
                passengers.Add(paxObj);
            }
            return passengers;
        }

        /// <summary>
        /// Returns an empty array for a null person or a null card list. Null cards are skipped. A
        /// card is dropped only when both airline code and number are empty, so a card with a
        /// number but no airline is kept with airline_code "".
        /// </summary>
        private static JArray ExtractFrequentFlyerCards(Person p)
        {
            JArray cards = new JArray();
            if (p == null) return cards;
            System.Collections.ObjectModel.Collection<FrequentFlyer> raw = p.FrequentFlyerCards;
            if (raw == null) return cards;
            foreach (FrequentFlyer f in raw)
            {
                if (f == null) continue;
                string alCode = f.Airline != null ? (f.Airline.Code ?? "") : "";
                string number = f.Number ?? "";
                if (string.IsNullOrEmpty(alCode) && string.IsNullOrEmpty(number)) continue;
                JObject c = new JObject();
                c["airline_code"] = alCode;
                c["number"] = number;
                cards.Add(c);
            }
            return cards;
        }

        /// <summary>
        /// Rejects null entries, passenger numbers of zero or below, and records where both names
        /// are null or empty. One name is enough: an entry with only a last name counts as a
        /// passenger.
        /// </summary>
        private static bool IsRealPassenger(Person p)
        {
            if (p == null) return false;
            if (p.PassengerNumber <= 0) return false;
            // Filter out entries that are clearly not passengers (empty names, RIR units, etc.)
            if (string.IsNullOrEmpty(p.LastName) && string.IsNullOrEmpty(p.FirstName)) return false;
            return true;
        }

        // ========== AIR SEGMENTS ==========

        private JArray ExtractAirSegments()
        {
            // A null segment collection yields an empty array, and none of the enrichment below
            // runs.
            JArray airSegments = new JArray();
            System.Collections.ObjectModel.ReadOnlyCollection<AirSegment> segments = bookingFile.AirSegments;
            if (segments == null) return airSegments;

            // Get seat allocations for all segments
            System.Collections.ObjectModel.ReadOnlyCollection<SeatAllocation> allSeatAllocations = bookingFile.SeatAllocations;

            // Extract vendor locators for segments
            System.Collections.ObjectModel.ReadOnlyCollection<BookingFileVendorLocator> vendorLocators = bookingFile.VendorLocators;

            // Check if we have a CommunicationFactory for enrichment (SetSegmentDetails populates terminals)
            GalileoDesktopFactory factory =
                Travelport.Smartpoint.Helpers.UI.UIHelper.Instance.CurrentTEControl.Connection.CommunicationFactory as GalileoDesktopFactory;

            // One sweep per PNR maps segment -> coupon status across all tickets, so every
            // passenger's confirmed segments can be attributed to that ticket's coupons.
            Dictionary<int, string> couponStatusBySegment = BuildCouponStatusBySegmentAllTickets(factory);

            foreach (AirSegment segment in segments)
            {
                JObject segObj = new JObject();
                segObj["segment_number"] = segment.SegmentNumber;
                string carrierCode = segment.Carrier != null ? (segment.Carrier.Code ?? "") : "";
                segObj["carrier_code"] = carrierCode;
                segObj["carrier_name"] = segment.Carrier != null ? (segment.Carrier.Name ?? "") : "";
                segObj["flight_number"] = segment.FlightNumber.ToString();
                // The logo lookup runs only for a known carrier code, and any exception it throws
                // is turned into an empty URL without a warning.
                if (!string.IsNullOrEmpty(carrierCode))
                {
                    try { segObj["logo_url"] = UIHelper.GetAirlineLogoUrl(carrierCode, true) ?? ""; }
                    catch { segObj["logo_url"] = ""; }
                }
                else
                {
                    segObj["logo_url"] = "";
                }
                segObj["booking_class"] = segment.BookingClass ?? "";
                segObj["status_code"] = segment.SegmentStatusCode ?? "";
                // Ticket coupon status of this segment.
                // Pairs the ticketed-coupon view with the PNR segment status above.
                segObj["coupon_status"] = couponStatusBySegment.ContainsKey(segment.SegmentNumber) ? couponStatusBySegment[segment.SegmentNumber] : "";
                // Unlike most fields, operated_by becomes a JSON null when OperatedBy is null
                // instead of defaulting to "".
                segObj["operated_by"] = segment.OperatedBy?.Code;
                segObj["operating_flight_name"] = segment.OperatingFlightName;
                // This is true only when an operating carrier exists and either differs from the
                // marketing carrier or the marketing carrier is unknown. For example, sold as XX
                // but operated by YY gives true, and a null OperatedBy gives false.
                segObj["is_codeshare"] = segment.OperatedBy != null &&
                    (segment.Carrier == null || segment.OperatedBy.Code != segment.Carrier.Code);

                // Enrich with DAM terminal data via SetSegmentDetails
                if (factory != null)
                {
                    try
                    {
                        factory.SetSegmentDetails(segment);
                    }
                    catch (Exception ex)
                    {
                        AddWarning(
                            "setSegmentDetails",
                            "SetSegmentDetails failed for segment " + segment.SegmentNumber + ": " + ex.Message,
                            new { segmentNumber = segment.SegmentNumber },
                            ex);
                    }
                }

                // Use terminal data from segment legs if available (more reliable than AirSegment terminal props)
                string originTerminal = segment.OriginTerminal ?? "";
                string destTerminal = segment.DestinationTerminal ?? "";
                // Starts from the segment's terminals, then takes the first leg's origin terminal
                // and the last leg's destination terminal when they are non-empty. Intermediate
                // stop terminals are not used for the segment's own origin and destination.
                if (segment.Legs != null && segment.Legs.Count > 0)
                {
                    AirSegmentLeg firstLeg = System.Linq.Enumerable.First(segment.Legs);
                    AirSegmentLeg lastLeg = System.Linq.Enumerable.Last(segment.Legs);
                    if (!string.IsNullOrEmpty(firstLeg.OriginTerminal)) originTerminal = firstLeg.OriginTerminal;
                    if (!string.IsNullOrEmpty(lastLeg.DestinationTerminal)) destTerminal = lastLeg.DestinationTerminal;
                }

                segObj["origin"] = BuildLocation(segment.Origin, originTerminal);
                segObj["destination"] = BuildLocation(segment.Destination, destTerminal);
                segObj["departure"] = segment.StartDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                segObj["arrival"] = segment.EndDateTime.ToString("yyyy-MM-ddTHH:mm:ss");

                // Calculate total flight duration from legs
                TimeSpan totalFlightTime = TimeSpan.Zero;
                if (segment.Legs != null && segment.Legs.Count > 0)
                {
                    // Legs of 95 and 120 minutes give 215. If there are no legs, or every leg
                    // reports zero, the segment's own Duration is used instead.
                    foreach (AirSegmentLeg leg in segment.Legs)
                    {
                        totalFlightTime += leg.FlightDuration;
                    }
                }
                if (totalFlightTime == TimeSpan.Zero)
                {
                    totalFlightTime = segment.Duration;
                }
                segObj["flight_duration_minutes"] = totalFlightTime.TotalMinutes;
                // Stays 0 unless journey metrics below report a positive mileage.
                segObj["flown_miles"] = 0;

                // Extract equipment from legs (more reliable than AirSegment.EquipmentType)
                string segEquipCode = "";
                string segEquipName = "";
                // Takes the first leg's equipment, preferring ShortName over Name. It falls back
                // to the segment's EquipmentType only when that left the code empty. The name is
                // not written on the segment itself and only serves as a fallback for the legs.
                if (segment.Legs != null && segment.Legs.Count > 0)
                {
                    AirEquipment eq = System.Linq.Enumerable.First(segment.Legs).Equipment;
                    if (eq != null) { segEquipCode = eq.Code ?? ""; segEquipName = eq.ShortName ?? eq.Name ?? ""; }
                }
                if (string.IsNullOrEmpty(segEquipCode) && segment.EquipmentType != null)
                {
                    segEquipCode = segment.EquipmentType.Code ?? "";
                    segEquipName = segment.EquipmentType.Name ?? "";
                }
                segObj["equipment_code"] = segEquipCode;
                // Matched by the marketing carrier's code. A null code is passed through when the
                // carrier is unknown.
                segObj["vendor_locator"] = GetVendorLocator(vendorLocators, segment.Carrier != null ? segment.Carrier.Code : null);

                segObj["legs"] = ExtractLegs(segment, segEquipCode, segEquipName);

                ServiceInfo serviceInfo = null;
                JourneyMetrics journeyMetrics = null;
                // One try covers the whole enrichment. A failure at any step leaves whatever was
                // already written to segObj, possibly with legs only partly patched, and records a
                // single terminalEnrichment warning.
                try
                {
                    if (factory != null)
                    {
                        serviceInfo = GetSegmentServiceInfo(factory, segment.SegmentNumber);
                        journeyMetrics = GetJourneyMetrics(factory, segment.SegmentNumber);

                        // Legs are rebuilt only when a terminal source reports more than one leg
                        // and more legs than the booking gave. For example, 1 booked leg against 2
                        // from service info triggers a rebuild. With 2 and 2, or 1 and 1, the
                        // existing legs are patched in place instead.
                        int initialLegCount = segObj["legs"] is JArray initialLegsArray ? initialLegsArray.Count : 0;
                        int richerLegCount = Math.Max(
                            serviceInfo != null ? serviceInfo.Legs.Count : 0,
                            journeyMetrics != null ? journeyMetrics.LegMetrics.Count : 0);

                        if (richerLegCount > 1 && richerLegCount > initialLegCount)
                        {
                            segObj["legs"] = RebuildLegsFromTerminalData(serviceInfo, journeyMetrics, segEquipCode);
                        }
                        else
                        {
                            if (serviceInfo != null)
                            {
                                ApplyServiceInfoToLegs(segObj["legs"] as JArray, serviceInfo);
                            }
                            if (journeyMetrics != null)
                            {
                                ApplyJourneyMetricsToLegs(segObj["legs"] as JArray, journeyMetrics);
                            }
                        }

                        if (serviceInfo != null)
                        {
                            // The first service-info leg's equipment fills equipment_code only
                            // when the booking and leg data left it empty, so it never overrides a
                            // booked value.
                            if (string.IsNullOrEmpty(segObj["equipment_code"] != null ? segObj["equipment_code"].ToString() : "")
                                && serviceInfo.Legs.Count > 0
                                && !string.IsNullOrEmpty(serviceInfo.Legs[0].Equipment))
                            {
                                segObj["equipment_code"] = serviceInfo.Legs[0].Equipment;
                            }
                        }

                        if (journeyMetrics != null)
                        {
                            if (journeyMetrics.FlownMiles > 0)
                            {
                                segObj["flown_miles"] = journeyMetrics.FlownMiles;
                            }
                            // Leg fly times of 60 and 45 give 105, which replaces the earlier
                            // duration, written as a whole number of minutes. A total of zero
                            // keeps the earlier value.
                            int jmTotal = System.Linq.Enumerable.Sum(journeyMetrics.LegMetrics, l => l.FlyTimeMinutes);
                            if (jmTotal > 0)
                            {
                                segObj["flight_duration_minutes"] = jmTotal;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AddWarning(
                        "terminalEnrichment",
                        "Terminal enrichment failed for segment " + segment.SegmentNumber + ": " + ex.Message,
                        new { segmentNumber = segment.SegmentNumber },
                        ex);
                }

                // The factory may be null here, and the detail lookups receive it as is.
                segObj["passenger_details"] = ExtractPassengerDetails(segment, allSeatAllocations, factory);
                segObj["remarks"] = ExtractSegmentRemarks(segment.SegmentNumber);

                airSegments.Add(segObj);
            }
            return airSegments;
        }

        /// <summary>
        /// Produces one object per booked leg. When the segment has no legs, it builds a single leg
        /// from segment-level data, so the array is never empty. Ground time, meal codes and
        /// domestic/international are fixed placeholders in this method.
        /// </summary>
        private JArray ExtractLegs(AirSegment segment, string segEquipCode, string segEquipName)
        {
            JArray legsArray = new JArray();

            if (segment.Legs != null && segment.Legs.Count > 0)
            {
                foreach (AirSegmentLeg leg in segment.Legs)
                {
                    JObject legObj = new JObject();
                    legObj["origin"] = new JObject {
                        ["code"] = leg.Origin != null ? (leg.Origin.Code ?? "") : "",
                        ["city_name"] = leg.Origin != null ? (leg.Origin.CityName ?? "") : "",
                        ["country_code"] = leg.Origin != null ? (leg.Origin.CountryCode ?? "") : "",
                        ["country_name"] = leg.Origin != null ? (leg.Origin.CountryName ?? "") : "",
                        ["airport_name"] = (leg.Origin != null && leg.Origin.IsAirport) ? (leg.Origin.Name ?? "") : "",
                        ["terminal"] = leg.OriginTerminal ?? ""
                    };
                    legObj["destination"] = new JObject {
                        ["code"] = leg.Destination != null ? (leg.Destination.Code ?? "") : "",
                        ["city_name"] = leg.Destination != null ? (leg.Destination.CityName ?? "") : "",
                        ["country_code"] = leg.Destination != null ? (leg.Destination.CountryCode ?? "") : "",
                        ["country_name"] = leg.Destination != null ? (leg.Destination.CountryName ?? "") : "",
                        ["airport_name"] = (leg.Destination != null && leg.Destination.IsAirport) ? (leg.Destination.Name ?? "") : "",
                        ["terminal"] = leg.DestinationTerminal ?? ""
                    };
                    // This is fractional minutes from the leg's TimeSpan, so it can hold a
                    // non-integer value.
                    legObj["flight_duration_minutes"] = leg.FlightDuration.TotalMinutes;
                    legObj["ground_time_minutes"] = 0;
                    string eqCode = leg.Equipment != null ? (leg.Equipment.Code ?? "") : "";
                    string eqName = leg.Equipment != null ? (leg.Equipment.ShortName ?? leg.Equipment.Name ?? "") : "";
                    // Each equipment field falls back to the segment value independently. A leg
                    // with a code but no name keeps its own code and takes the segment's name.
                    legObj["equipment_code"] = !string.IsNullOrEmpty(eqCode) ? eqCode : segEquipCode;
                    legObj["equipment_name"] = !string.IsNullOrEmpty(eqName) ? eqName : segEquipName;
                    legObj["meal_codes"] = new JArray();
                    legObj["domestic_or_international"] = "";
                    legsArray.Add(legObj);
                }
            }
            else
            {
                JObject legObj = new JObject();
                legObj["origin"] = new JObject {
                    ["code"] = segment.Origin != null ? (segment.Origin.Code ?? "") : "",
                    ["city_name"] = segment.Origin != null ? (segment.Origin.CityName ?? "") : "",
                    ["country_code"] = segment.Origin != null ? (segment.Origin.CountryCode ?? "") : "",
                    ["country_name"] = segment.Origin != null ? (segment.Origin.CountryName ?? "") : "",
                    ["airport_name"] = (segment.Origin != null && segment.Origin.IsAirport) ? (segment.Origin.Name ?? "") : "",
                    ["terminal"] = segment.OriginTerminal ?? ""
                };
                legObj["destination"] = new JObject {
                    ["code"] = segment.Destination != null ? (segment.Destination.Code ?? "") : "",
                    ["city_name"] = segment.Destination != null ? (segment.Destination.CityName ?? "") : "",
                    ["country_code"] = segment.Destination != null ? (segment.Destination.CountryCode ?? "") : "",
                    ["country_name"] = segment.Destination != null ? (segment.Destination.CountryName ?? "") : "",
                    ["airport_name"] = (segment.Destination != null && segment.Destination.IsAirport) ? (segment.Destination.Name ?? "") : "",
                    ["terminal"] = segment.DestinationTerminal ?? ""
                };
                // The synthetic leg uses the segment's Duration directly, not the leg sum or
                // journey-metric values the caller may write at segment level.
                legObj["flight_duration_minutes"] = segment.Duration.TotalMinutes;
                legObj["ground_time_minutes"] = 0;
                legObj["equipment_code"] = segEquipCode;
                legObj["equipment_name"] = segEquipName;
                legObj["meal_codes"] = new JArray();
                legObj["domestic_or_international"] = "";
                legsArray.Add(legObj);
            }

            return legsArray;
        }

        private JArray ExtractPassengerDetails(AirSegment segment, System.Collections.ObjectModel.ReadOnlyCollection<SeatAllocation> seatAllocations, GalileoDesktopFactory factory)
        {
            JArray details = new JArray();
            System.Collections.ObjectModel.ReadOnlyCollection<Person> pnrPassengers = bookingFile.Passengers;
            // A null passenger collection yields no details, which matches the empty passenger
            // list built in that case.
            if (pnrPassengers == null) return details;

            foreach (Person p in pnrPassengers)
            {
                if (!IsRealPassenger(p)) continue;

                JObject paxDetail = new JObject();
                paxDetail["passenger_number"] = p.PassengerNumber;

                // Seat from SeatAllocation (most reliable)
                string seat = "";
                if (seatAllocations != null)
                {
                    // Takes the first allocation whose passenger number and segment number both
                    // match. Row 12 with seat code C gives "12C", and no match leaves an empty
                    // seat.
                    SeatAllocation sa = System.Linq.Enumerable.FirstOrDefault<SeatAllocation>(seatAllocations, delegate(SeatAllocation s)
                    {
                        return s.Passenger != null && s.Passenger.PassengerNumber == p.PassengerNumber &&
                               s.Segment != null && s.Segment.SegmentNumber == segment.SegmentNumber;
                    });
                    if (sa != null)
                    {
                        seat = sa.RowNumber.ToString() + sa.SeatCode;
                    }
                }
                paxDetail["seat"] = seat;

                // Baggage: prefer TicketInfoDisplay since it is generic fare-basis logic and not
                // dependent on PCC configuration. TWD returns no baggage for this workstation/PCC,
                // while TIR carries the correct ticket/family-level HK1 allowance.
                string baggage = GetBaggageFromTicketInfo(factory, p, segment);
                // GetBaggageAllowance is consulted only when the ticket-info lookup returned null
                // or empty.
                if (string.IsNullOrEmpty(baggage))
                {
                    baggage = GetBaggageAllowance(factory, p.PassengerNumber, segment.SegmentNumber);
                }
                paxDetail["baggage"] = baggage;

                // E-ticket (per passenger+segment). TWD session is the primary source; fall back
                // to TicketInfoDisplay which returns the issued ticket numbers when TWD is unavailable.
                string eticket = GetETicketForPassengerSegment(p.PassengerNumber, segment.SegmentNumber);
                // The ticket-info lookup runs only when the per-passenger, per-segment lookup
                // found nothing.
                if (string.IsNullOrEmpty(eticket))
                {
                    eticket = GetETicketFromTicketInfo(factory, p, segment);
                }
                paxDetail["eticket_number"] = eticket;

                // SSRs per segment
                JArray segSsrs = ExtractPassengerSegmentSsrs(p.PassengerNumber, segment.SegmentNumber);
                // Add manual SSRs
                JArray manualSsrs = ExtractPassengerManualSsrs(p.PassengerNumber, p.LastName ?? "", p.FirstName ?? "");
                foreach (var ms in manualSsrs) segSsrs.Add(ms);
                paxDetail["ssrs"] = segSsrs;

                details.Add(paxDetail);
            }
            return details;
        }
    }
}
