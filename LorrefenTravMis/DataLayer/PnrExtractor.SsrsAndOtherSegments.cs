/*
 * Builds JSON fragments from the shared bookingFile field: per-passenger maps from confirmed TKNE
 * requests to ticket and coupon, lists of confirmed programmatic and manual service requests,
 * hotel, car and other segments, and issued tickets. Missing collections give empty results rather
 * than null. BuildSegmentToTicketMap keeps its result per passenger in tkneMapCache, so later
 * calls return the same dictionary. ExtractTickets drives the ticket output: it may retrieve an
 * enriched booking file for the filed fares, asks the terminal's GalileoDesktopFactory for ticket
 * data per passenger, fills each ticket through a fixed chain of helpers, and then appends tickets
 * from AppendTkneTickets and AppendTerminalStatusTickets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Travelport.Smartpoint.Helpers.UI;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Lorrefen.TravMis.DataLayer
{
    /// <summary>
    /// Extracts the PNR of a Travelport BookingFile into JSON.
    /// </summary>
    internal partial class PnrExtractor
    {
        /// <summary>
        /// Returns segment number to ticket and coupon for one passenger, parsed from confirmed
        /// TKNE texts. Example: "0571234567890C1" has its first 'C' at index 13, so num is
        /// "0571234567890", the coupon is 1, and the ticket becomes "057-1234567890". If two TKNE
        /// entries name the same segment, the later one overwrites the earlier.
        /// </summary>
        private Dictionary<int, TkneEntry> BuildSegmentToTicketMap(int passengerNumber)
        {
            // A cache hit returns the same dictionary instance that was stored, so a caller that
            // changes it also changes what later calls see.
            if (tkneMapCache.ContainsKey(passengerNumber))
                return tkneMapCache[passengerNumber];

            var map = new Dictionary<int, TkneEntry>();
            var prgSsrs = bookingFile.ProgrammaticSsrs;
            // The empty map is cached as well, so a booking with no programmatic requests is not
            // scanned again.
            if (prgSsrs == null) { tkneMapCache[passengerNumber] = map; return map; }

            foreach (var ssr in prgSsrs)
            {
                if (ssr.Code != "TKNE" || ssr.Segment == null || ssr.Passengers == null)
                    continue;
                // Filter to this passenger
                bool forThisPassenger = ssr.Passengers.Any(p => p.PassengerNumber == passengerNumber);
                if (!forThisPassenger) continue;
                // Only confirmed TKNE entries are used.
                string status = ssr.StatusCode ?? "";
                // Only these three status codes count as confirmed; a null status becomes "" and
                // is skipped.
                if (status != "HK" && status != "KK" && status != "HI")
                    continue;
                string raw = (ssr.Text ?? "").Trim();
                if (string.IsNullOrEmpty(raw)) continue;
                // The first 'C' separates ticket number from coupon. An index of 0 or -1 (leading
                // C or none) and a C in the last position (nothing after it) are both rejected.
                int cIdx = raw.IndexOf('C');
                if (cIdx <= 0 || cIdx >= raw.Length - 1) continue;
                string num = raw.Substring(0, cIdx);
                // At least 13 characters are required before the C; this also keeps Substring(0,
                // 3) below in range.
                if (num.Length < 13) continue;
                string afterC = raw.Substring(cIdx + 1);
                int slashIdx = afterC.IndexOf('/');
                string couponStr = slashIdx >= 0 ? afterC.Substring(0, slashIdx) : afterC;
                // NumberStyles.None accepts digits only, so a sign, space or decimal point in the
                // coupon part drops the entry.
                if (!int.TryParse(couponStr, NumberStyles.None, CultureInfo.InvariantCulture, out int couponNum)) continue;
                // The first three characters are set apart with a hyphen, e.g. "0571234567890"
                // becomes "057-1234567890".
                string ticketNumber = num.Substring(0, 3) + "-" + num.Substring(3);
                map[ssr.Segment.SegmentNumber] = new TkneEntry
                {
                    TicketNumber = ticketNumber,
                    CouponNumber = couponNum
                };
            }
            tkneMapCache[passengerNumber] = map;
            return map;
        }

        /// <summary>
        /// Lists the confirmed programmatic requests tied to one passenger on one segment, leaving
        /// out the four codes in excludedCodes. TKNE is handled separately by
        /// BuildSegmentToTicketMap.
        /// </summary>
        private JArray ExtractPassengerSegmentSsrs(int passengerNumber, int segmentNumber)
        {
            var result = new JArray();
            var prgSsrs = bookingFile.ProgrammaticSsrs;
            if (prgSsrs == null) return result;

            var excludedCodes = new HashSet<string> { "ABAG", "BBAG", "CBAG", "TKNE" };
            foreach (var ssr in prgSsrs)
            {
                if (ssr.Segment == null || ssr.Segment.SegmentNumber != segmentNumber) continue;
                if (ssr.Passengers == null) continue;
                if (!ssr.Passengers.Any(p => p.PassengerNumber == passengerNumber)) continue;
                // A null Code is not in the set, so it passes this check and is written out as "".
                if (excludedCodes.Contains(ssr.Code)) continue;
                string ssrStatus = ssr.StatusCode ?? "";
                // The same HK/KK/HI rule as the TKNE map applies here.
                if (ssrStatus != "HK" && ssrStatus != "KK" && ssrStatus != "HI") continue;

                var ssrObj = new JObject();
                ssrObj["code"] = ssr.Code ?? "";
                ssrObj["status"] = ssrStatus;
                ssrObj["text"] = ssr.Text ?? "";
                ssrObj["quantity"] = ssr.SSRQty ?? "";
                result.Add(ssrObj);
            }
            return result;
        }

        private JArray ExtractPassengerManualSsrs(int passengerNumber, string lastName, string firstName)
        {
            // Manual SSRs are matched on text of the form P/...-{paxNum}{last}/{first}.
            var result = new JArray();
            var manSsrs = bookingFile.ManualSsrs;
            if (manSsrs == null) return result;

            // For passenger 1 named SMITH/JOHN the tag is "1SMITH/JOHN". The regex then needs text
            // starting with "P/" and containing "-1SMITH/JOHN" somewhere after it. Regex.Escape
            // protects any metacharacters in the names.
            string passengerTag = string.Concat(new object[] { passengerNumber, lastName, "/", firstName });
            string pattern = "^P\\/.*-" + Regex.Escape(passengerTag);
            Regex passengerRegex = null;
            // When both names are empty, no regex is built and every confirmed manual request is
            // returned, whoever it names.
            if (!string.IsNullOrEmpty(lastName) || !string.IsNullOrEmpty(firstName))
                passengerRegex = new Regex(pattern);

            var seenTexts = new HashSet<string>();
            foreach (var mSsr in manSsrs)
            {
                string status = mSsr.StatusCode ?? "";
                if (status != "HK" && status != "KK" && status != "HI") continue;
                string text = mSsr.Text ?? "";
                if (passengerRegex != null && !passengerRegex.IsMatch(text)) continue;
                // Texts are de-duplicated exactly as written; the first occurrence is kept and
                // later identical texts are dropped.
                if (!seenTexts.Add(text)) continue;

                var ssrObj = new JObject();
                ssrObj["code"] = mSsr.Code ?? "";
                ssrObj["status"] = status;
                ssrObj["text"] = text;
                // Manual requests carry no quantity here, so the field is always an empty string,
                // keeping the shape the same as the programmatic entries.
                ssrObj["quantity"] = "";
                result.Add(ssrObj);
            }
            return result;
        }

        /// <summary>
        /// Turns each hotel segment into a flat JSON object with a nested location. Fields with no
        /// value become "" or false rather than being left out.
        /// </summary>
        private JArray ExtractHotelSegments()
        {
            var hotels = new JArray();
            var hotelSegments = bookingFile.HotelSegments;
            if (hotelSegments == null) return hotels;

            foreach (var hotel in hotelSegments)
            {
                var h = new JObject();
                h["segment_number"] = hotel.SegmentNumber;
                // Enum.GetName returns null for a value that is not a defined SegmentType member,
                // and then "Hotel" is used.
                h["segment_type"] = Enum.GetName(typeof(SegmentType), hotel.SegmentType) ?? "Hotel";
                h["status_code"] = hotel.StatusCode ?? "";
                h["vendor_code"] = hotel.Vendor != null ? (hotel.Vendor.Code ?? "") : "";
                h["vendor_name"] = hotel.Vendor != null ? (hotel.Vendor.ShortName ?? hotel.Vendor.Name ?? "") : "";
                h["property_number"] = hotel.PropertyNumber ?? "";
                h["hotel_name"] = hotel.PropertyName ?? "";

                var location = new JObject();
                location["code"] = hotel.PropertyLocation != null ? (hotel.PropertyLocation.Code ?? "") : "";
                location["city_name"] = hotel.PropertyLocation != null ? (hotel.PropertyLocation.CityName ?? "") : "";
                location["country_code"] = hotel.PropertyLocation != null ? (hotel.PropertyLocation.CountryCode ?? "") : "";
                location["country_name"] = hotel.PropertyLocation != null ? (hotel.PropertyLocation.CountryName ?? "") : "";
                // With no location, is_airport is false, alongside empty strings for the text
                // fields.
                location["is_airport"] = hotel.PropertyLocation != null ? hotel.PropertyLocation.IsAirport : false;
                h["location"] = location;

                h["check_in"] = hotel.StartDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss");
                h["check_out"] = hotel.EndDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss");
                h["nights"] = hotel.NumberOfNights;
                h["number_of_rooms"] = hotel.NumberOfRooms;
                h["number_of_persons"] = hotel.NumberOfPersons;
                h["rate_code"] = hotel.RateCode ?? "";
                h["room_type"] = hotel.ServiceCode ?? "";
                h["rate_amount"] = hotel.RateAmount;
                h["rate_currency"] = hotel.RateAmountCurrency ?? "";
                h["confirmation_number"] = hotel.ConfirmationNumber ?? "";
                // Address, phone and fax are always empty strings, so every hotel object has the
                // same set of keys.
                h["address"] = "";
                h["phone"] = "";
                h["fax"] = "";

                hotels.Add(h);
            }
            return hotels;
        }

        /// <summary>
        /// Builds one JSON object per car rental segment, with pickup from Location and drop-off
        /// from DropLocation. A missing location gives empty strings and false.
        /// </summary>
        private JArray ExtractCarSegments()
        {
            var cars = new JArray();
            var carSegments = bookingFile.CarRentalSegments;
            if (carSegments == null) return cars;

            foreach (var car in carSegments)
            {
                var c = new JObject();
                c["segment_number"] = car.SegmentNumber;
                c["segment_type"] = Enum.GetName(typeof(SegmentType), car.SegmentType) ?? "CarRental";
                // Car segments read SegmentStatus, whereas hotels read StatusCode; both go into
                // status_code.
                c["status_code"] = car.SegmentStatus ?? "";
                c["vendor_code"] = car.Vendor != null ? (car.Vendor.Code ?? "") : "";
                c["vendor_name"] = car.Vendor != null ? (car.Vendor.ShortName ?? car.Vendor.Name ?? "") : "";

                // CarRentalSegment.Location is the pickup.
                var pickup = new JObject();
                pickup["code"] = car.Location != null ? (car.Location.Code ?? "") : "";
                pickup["city_name"] = car.Location != null ? (car.Location.CityName ?? "") : "";
                pickup["country_code"] = car.Location != null ? (car.Location.CountryCode ?? "") : "";
                pickup["country_name"] = car.Location != null ? (car.Location.CountryName ?? "") : "";
                pickup["is_airport"] = car.Location != null ? car.Location.IsAirport : false;
                // The airport name is filled only when the location is flagged as an airport;
                // otherwise it is "".
                pickup["airport_name"] = (car.Location != null && car.Location.IsAirport) ? (car.Location.Name ?? "") : "";
                c["start_location"] = pickup;

                var dropoff = new JObject();
                dropoff["code"] = car.DropLocation != null ? (car.DropLocation.Code ?? "") : "";
                dropoff["city_name"] = car.DropLocation != null ? (car.DropLocation.CityName ?? "") : "";
                dropoff["country_code"] = car.DropLocation != null ? (car.DropLocation.CountryCode ?? "") : "";
                dropoff["country_name"] = car.DropLocation != null ? (car.DropLocation.CountryName ?? "") : "";
                dropoff["is_airport"] = car.DropLocation != null ? car.DropLocation.IsAirport : false;
                dropoff["airport_name"] = (car.DropLocation != null && car.DropLocation.IsAirport) ? (car.DropLocation.Name ?? "") : "";
                c["end_location"] = dropoff;

                c["pickup_datetime"] = car.StartDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss");
                c["dropoff_datetime"] = car.EndDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss");
                c["pickup_time"] = car.PickUpTime ?? "";
                c["dropoff_time"] = car.DropOffTime ?? "";
                c["number_of_cars"] = car.SegmentNumberOfCars;
                // The car type string comes from CarType.ToString(), and the description comes
                // from a separate property.
                c["car_type"] = car.CarType != null ? (car.CarType.ToString() ?? "") : "";
                c["car_description"] = car.CarType != null ? (car.CarType.Description ?? "") : "";
                c["rate_code"] = car.RateCode ?? "";
                c["confirmation_number"] = car.ConfirmationNumber ?? "";

                cars.Add(c);
            }
            return cars;
        }

        /// <summary>
        /// Emits only segments whose concrete type is OtherSegment, walking the general Segments
        /// list. Air, hotel and car segments are skipped because the other methods cover them.
        /// </summary>
        private JArray ExtractOtherSegments()
        {
            var others = new JArray();
            // Use the base segment list and filter by concrete type.
            var allSegments = bookingFile.Segments;
            if (allSegments == null) return others;

            foreach (var segment in allSegments)
            {
                if (segment is AirSegment) continue;
                if (segment is HotelSegment) continue;
                if (segment is CarRentalSegment) continue;
                var otherSeg = segment as OtherSegment;
                // Any other segment type that is not an OtherSegment is dropped silently.
                if (otherSeg == null) continue;

                var g = new JObject();
                g["segment_number"] = otherSeg.SegmentNumber;
                g["segment_type"] = otherSeg.SegmentType.ToString();
                g["segment_sub_type"] = otherSeg.SegmentSubtype ?? "";
                g["status_code"] = otherSeg.SegmentStatusCode ?? "";
                g["vendor_code"] = otherSeg.VendorCode ?? "";
                g["vendor_name"] = otherSeg.VendorCode ?? "";
                g["start_datetime"] = otherSeg.StartDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                // An end date in year 1900 or earlier, such as DateTime.MinValue (year 1), is
                // written as "". The start date has no such check.
                g["end_datetime"] = otherSeg.EndDateTime.Year > 1900
                    ? otherSeg.EndDateTime.ToString("yyyy-MM-ddTHH:mm:ss")
                    : "";
                g["number_of_persons"] = otherSeg.NumberOfPersons;
                g["number_of_nights"] = otherSeg.NumberOfNights;

                var start = new JObject();
                start["code"] = otherSeg.StartLocation != null ? (otherSeg.StartLocation.Code ?? "") : "";
                start["city_name"] = otherSeg.StartLocation != null ? (otherSeg.StartLocation.CityName ?? "") : "";
                start["country_code"] = otherSeg.StartLocation != null ? (otherSeg.StartLocation.CountryCode ?? "") : "";
                start["country_name"] = otherSeg.StartLocation != null ? (otherSeg.StartLocation.CountryName ?? "") : "";
                // is_airport is false when StartLocation is null, through short-circuit
                // evaluation.
                start["is_airport"] = otherSeg.StartLocation != null && otherSeg.StartLocation.IsAirport;
                start["airport_name"] = (otherSeg.StartLocation != null && otherSeg.StartLocation.IsAirport)
                    ? (otherSeg.StartLocation.Name ?? "")
                    : "";
                g["start_location"] = start;

                var end = new JObject();
                end["code"] = otherSeg.EndLocation != null ? (otherSeg.EndLocation.Code ?? "") : "";
                end["city_name"] = otherSeg.EndLocation != null ? (otherSeg.EndLocation.CityName ?? "") : "";
                end["country_code"] = otherSeg.EndLocation != null ? (otherSeg.EndLocation.CountryCode ?? "") : "";
                end["country_name"] = otherSeg.EndLocation != null ? (otherSeg.EndLocation.CountryName ?? "") : "";
                end["is_airport"] = otherSeg.EndLocation != null && otherSeg.EndLocation.IsAirport;
                end["airport_name"] = (otherSeg.EndLocation != null && otherSeg.EndLocation.IsAirport)
                    ? (otherSeg.EndLocation.Name ?? "")
                    : "";
                g["end_location"] = end;

                g["free_text"] = otherSeg.Description ?? "";

                others.Add(g);
            }
            return others;
        }

        /// <summary>
        /// Collects issued tickets from the terminal, then appends more tickets through
        /// AppendTkneTickets and AppendTerminalStatusTickets. If there are no passengers or no
        /// GalileoDesktopFactory, it returns an empty array before either append runs.
        /// </summary>
        private JArray ExtractTickets()
        {
            var tickets = new JArray();
            var people = bookingFile.Passengers;
            if (people == null) return tickets;

            // The factory comes from the current terminal control; a different factory type ends
            // ticket extraction entirely.
            var factory = UIHelper.Instance.CurrentTEControl.Connection.CommunicationFactory as GalileoDesktopFactory;
            if (factory == null) return tickets;

            // Enrich with a BookingFile retrieved for the filed fares; falls back to the original one.
            BookingFile enriched = bookingFile;
            // The per-passenger ticket loop runs only when the booking reports ticket numbers;
            // otherwise only the two appends at the end add tickets.
            if (bookingFile.TicketNumbersExists)
            {
                var filedFareIds = new Collection<int>();
                if (bookingFile.FiledFares != null)
                    foreach (var fq in bookingFile.FiledFares) filedFareIds.Add(fq.Number);
                if (filedFareIds.Count > 0)
                {
                    try
                    {
                        // A retrieval is made only when there are filed fare numbers to pass.
                        // Without them, enriched stays the original bookingFile.
                        enriched = factory.RetrieveCurrentBookingFile(filedFareIds);
                    }
                    catch (Exception ex)
                    {
                        // A failed retrieval is recorded as a warning and does not stop
                        // extraction; fare and coupon lookups then use the original booking file.
                        AddWarning(
                            "retrieveFiledFares",
                            "Could not retrieve filed fares — ticketing info may be incomplete",
                            null,
                            ex);
                        enriched = bookingFile;
                    }
                }

                foreach (var pax in people)
                {
                    // Entries rejected by IsRealPassenger get no ticket lookups at all.
                    if (!IsRealPassenger(pax)) continue;

                    Travelport.TravelData.Air.TicketInfo ticketInfo = null;
                    try
                    {
                        ticketInfo = factory.GetValidTicketInfoMods(pax, "E");
                    }
                    catch (Exception ex)
                    {
                        AddWarning(
                            "ticketInfoMods",
                            "GetValidTicketInfoMods failed for passenger " + pax.PassengerNumber,
                            new { passengerNumber = pax.PassengerNumber },
                            ex);
                        // A failure for one passenger skips only that passenger, after recording a
                        // warning with the passenger number.
                        continue;
                    }

                    // ── Ticket payload ──────────────────────────────────
                    if (ticketInfo != null && ticketInfo.TicketData != null)
                    {
                        foreach (var td in ticketInfo.TicketData)
                        {
                            // A null AirlineCode gives a ticket number starting with "-", while
                            // airline_code itself is written as "".
                            string ticketNumber = td.AirlineCode + "-" + td.TicketNumber;

                            var tkt = new JObject();
                            tkt["ticket_number"] = ticketNumber;
                            tkt["passenger_number"] = pax.PassengerNumber;
                            tkt["airline_code"] = td.AirlineCode ?? "";
                            // Plating carrier is read by reflection.
                            tkt["plating_carrier"] = ReflectStr(td, "PlatingCarrier") ?? "";
                            // VendorIssueDate equal to DateTime.MinValue is treated as missing,
                            // and the date is looked up through GetTicketIssueDateFromXml instead.
                            tkt["issue_date"] = td.VendorIssueDate == DateTime.MinValue
                                ? GetTicketIssueDateFromXml(ticketNumber, pax.PassengerNumber, factory)
                                : td.VendorIssueDate.ToString("yyyy-MM-dd");
                            // Form of payment is taken from the PNR-level FormOfPayment.
                            tkt["form_of_payment"] = bookingFile.FormOfPayment != null
                                ? (Enum.GetName(typeof(TypeOfPayment), bookingFile.FormOfPayment.TypeOfPayment) ?? "")
                                : "";

                            // The order matters: TicketNeedsXmlFareFallback checks what
                            // PopulateTicketFareInfo wrote before the XML lookup runs. The
                            // exchange, status, coupon and conjunction steps then add to the same
                            // tkt object.
                            PopulateTicketFareInfo(tkt, ticketNumber, pax.PassengerNumber, enriched);
                            // XML fallback when the fare info is incomplete.
                            if (TicketNeedsXmlFareFallback(tkt))
                            {
                                PopulateTicketFareFromXml(tkt, ticketNumber, pax.PassengerNumber, factory);
                            }
                            PopulateExchangeInfo(tkt, ticketNumber, pax.PassengerNumber, factory);
                            StampTerminalStatus(tkt, ticketNumber, pax.PassengerNumber, factory);
                            // Coupons are read with both the enriched booking file and the
                            // factory, so they reflect the filed fares when the retrieval
                            // succeeded.
                            tkt["coupons"] = ExtractCoupons(ticketNumber, pax.PassengerNumber, enriched, factory);
                            PopulateConjunctionDisplay(tkt, ticketNumber, pax.PassengerNumber, factory);
                            tickets.Add(tkt);
                        }
                    }
                }
            }

            // These appends run whether or not the booking reported ticket numbers, and they
            // receive the tickets gathered so far.
            AppendTkneTickets(tickets, people, factory);
            AppendTerminalStatusTickets(tickets, people, factory);
            return tickets;
        }
    }
}
