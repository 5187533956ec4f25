/*
 * Turns the booking file's passengers, SSRs and non-air segments into JSON arrays for the
 * extractor's output. For each air segment, the passenger extraction merges the seat allocation,
 * baggage and e-ticket lookups (each with a fallback source) with segment SSRs and manual SSRs.
 * The TKNE parser reads programmatic SSRs into a per-passenger map and stores it in the shared
 * tkneMapCache, so it parses at most once per passenger. The hotel, car and other-segment
 * extractors are flat mappings that need no particular call order. Missing nested objects become
 * empty strings or false, so every JSON object has the same keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using Newtonsoft.Json.Linq;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Lorrefen.Frontdesk.DataLayer
{
    /// <summary>
    /// Extracts structured PNR data from a Travelport BookingFile into a JSON object.
    /// </summary>
    internal partial class PnrExtractor
    {
        // ── PASSENGERS ────────────────────────────────────────────────────

        private JArray ExtractPassengerDetails(AirSegment segment, System.Collections.ObjectModel.ReadOnlyCollection<SeatAllocation> seatAllocations, GalileoDesktopFactory factory)
        {
            JArray passengers = new JArray();
            System.Collections.ObjectModel.ReadOnlyCollection<Person> allPassengers = bookingFile.Passengers;
            // With no passenger collection the segment gets an empty array rather than null.
            if (allPassengers == null) return passengers;

            foreach (Person person in allPassengers)
            {
                // Persons that fail IsRealPassenger get no entry at all, so passenger_number
                // values in the output can have gaps.
                if (!IsRealPassenger(person)) continue;

                JObject p = new JObject();
                p["passenger_number"] = person.PassengerNumber;

                // Seat
                string seat = "";
                if (seatAllocations != null)
                {
                    // Picks the first allocation for this passenger number on this segment number;
                    // allocations with a null Passenger or Segment are never matched. Row 12 with
                    // seat code "A" gives "12A"; with no match the seat stays "".
                    SeatAllocation alloc = seatAllocations
                        .FirstOrDefault(sa => sa.Passenger != null &&
                                              sa.Passenger.PassengerNumber == person.PassengerNumber &&
                                              sa.Segment != null &&
                                              sa.Segment.SegmentNumber == segment.SegmentNumber);
                    if (alloc != null)
                        seat = alloc.RowNumber.ToString() + alloc.SeatCode;
                }
                p["seat"] = seat;

                // Baggage: try ticket info first, then fall back to BAG SSR
                string baggage = GetBaggageFromTicketInfo(factory, person, segment);
                // The BAG SSR lookup runs only when the ticket-info lookup returns null or an
                // empty string.
                if (string.IsNullOrEmpty(baggage))
                    baggage = GetBaggageAllowance(factory, person.PassengerNumber, segment.SegmentNumber);
                p["baggage"] = baggage;

                // eTicket: prefer the per-segment lookup, then fall back to ticket info
                string eticket = GetETicketForPassengerSegment(person.PassengerNumber, segment.SegmentNumber);
                // The order here is the reverse of the baggage step: the per-segment lookup comes
                // first and ticket info is the fallback.
                if (string.IsNullOrEmpty(eticket))
                    eticket = GetETicketFromTicketInfo(factory, person, segment);
                p["eticket_number"] = eticket;

                // Extract segment-specific SSRs and manual SSRs for this passenger
                JArray passengerSsrs = ExtractPassengerSegmentSsrs(person.PassengerNumber, segment.SegmentNumber);

                // Add manual SSRs that match this passenger
                JArray manualSsrs = ExtractPassengerManualSsrs(person.PassengerNumber, person.LastName ?? "", person.FirstName ?? "");
                // Manual SSRs are appended after the segment SSRs and are not filtered by segment.
                // The same manual SSRs are therefore repeated in this passenger's entry for every
                // air segment this method is called with.
                foreach (JToken ssr in manualSsrs)
                {
                    passengerSsrs.Add(ssr);
                }
                p["ssrs"] = passengerSsrs;

                passengers.Add(p);
            }

            return passengers;
        }

        /// <summary>
        /// Builds a map of SegmentNumber → (TicketNumber, CouponCounter) for a given passenger.
        /// Uses TKNE SSRs as the source.
        /// </summary>
        private Dictionary<int, TkneEntry> BuildSegmentToTicketMap(int passengerNumber)
        {
            // The map is built once per passenger number and then served from tkneMapCache as the
            // same dictionary instance. An empty map is cached too, including when
            // ProgrammaticSsrs is null.
            if (tkneMapCache.ContainsKey(passengerNumber))
                return tkneMapCache[passengerNumber];

            var map = new Dictionary<int, TkneEntry>();
            var ssrs = bookingFile.ProgrammaticSsrs;
            if (ssrs == null) { tkneMapCache[passengerNumber] = map; return map; }

            foreach (BookingFileProgrammaticSsr ssr in ssrs)
            {
                // Only TKNE SSRs that are tied to a segment and list this passenger are
                // considered.
                if (ssr.Code != "TKNE" || ssr.Segment == null || ssr.Passengers == null) continue;
                if (!ssr.Passengers.Any(p => p.PassengerNumber == passengerNumber)) continue;
                // A null status matches none of the three codes, so such SSRs are skipped.
                if (ssr.StatusCode != "HK" && ssr.StatusCode != "KK" && ssr.StatusCode != "HI") continue;

                string text = (ssr.Text ?? "").Trim();
                if (string.IsNullOrEmpty(text)) continue;

                // The text is split at its first 'C': the part before it is the ticket number, and
                // the part after it is the coupon counter, optionally followed by '/'. For
                // example, "1234567890123C1/..." gives digits "1234567890123", counter 1 and
                // ticket "123-4567890123".
                int cSep = text.IndexOf('C');
                // A missing 'C' (-1), a 'C' at the start or a 'C' as the last character leaves no
                // ticket part or no counter, so the SSR is skipped.
                if (cSep <= 0 || cSep >= text.Length - 1) continue;

                string digits = text.Substring(0, cSep);
                // At least 13 characters must precede the 'C', because the first three become the
                // prefix and the rest the serial number.
                if (digits.Length < 13) continue;

                string left = text.Substring(cSep + 1);
                int slash = left.IndexOf('/');
                string counterStr = slash >= 0 ? left.Substring(0, slash) : left;
                int counter;
                // NumberStyles.None rejects signs, spaces and an empty string, so a counter such
                // as " 2" or "" skips the SSR.
                if (!int.TryParse(counterStr, NumberStyles.None, CultureInfo.InvariantCulture, out counter)) continue;

                string airlinePrefix = digits.Substring(0, 3);
                string serialNumber = digits.Substring(3);
                string ticketNumber = airlinePrefix + "-" + serialNumber;

                // When several TKNE SSRs share a segment number, the last one read overwrites the
                // earlier ones.
                map[ssr.Segment.SegmentNumber] = new TkneEntry { TicketNumber = ticketNumber, CouponNumber = counter };
            }

            tkneMapCache[passengerNumber] = map;
            return map;
        }

        /// <summary>
        /// Extracts segment-specific SSRs for a passenger.
        /// Excludes ABAG, BBAG, CBAG (baggage SSRs) and TKNE (eticket SSRs).
        /// Only includes SSRs with status HK, KK, or HI.
        /// </summary>
        private JArray ExtractPassengerSegmentSsrs(int passengerNumber, int segmentNumber)
        {
            JArray ssrArray = new JArray();
            System.Collections.ObjectModel.ReadOnlyCollection<BookingFileProgrammaticSsr> programmaticSsrs = bookingFile.ProgrammaticSsrs;
            if (programmaticSsrs == null) return ssrArray;

            // SSRs to exclude (handled separately as baggage/eticket)
            HashSet<string> excludeCodes = new HashSet<string> { "ABAG", "BBAG", "CBAG", "TKNE" };

            foreach (BookingFileProgrammaticSsr ssr in programmaticSsrs)
            {
                // SSRs without a segment are never included here, even when they list the
                // passenger.
                if (ssr.Segment == null || ssr.Segment.SegmentNumber != segmentNumber) continue;
                if (ssr.Passengers == null) continue;

                bool belongsToPassenger = ssr.Passengers.Any(p => p.PassengerNumber == passengerNumber);
                if (!belongsToPassenger) continue;
                // The code check runs after the passenger check; a null Code is not in the set, so
                // it passes through and is written as "".
                if (excludeCodes.Contains(ssr.Code)) continue;

                string statusCode = ssr.StatusCode ?? "";
                // A null status is treated as "" and so excluded.
                if (statusCode != "HK" && statusCode != "KK" && statusCode != "HI") continue;

                JObject ssrObj = new JObject();
                ssrObj["code"] = ssr.Code ?? "";
                ssrObj["status"] = statusCode;
                ssrObj["text"] = ssr.Text ?? "";
                ssrObj["quantity"] = ssr.SSRQty ?? "";

                ssrArray.Add(ssrObj);
            }

            return ssrArray;
        }

        /// <summary>
        /// Extracts manual SSRs with status HK, KK, or HI for a passenger.
        /// When a name is known, only SSRs whose text carries the passenger number and name are included.
        /// Manual SSRs are usually not segment-specific.
        /// </summary>
        private JArray ExtractPassengerManualSsrs(int passengerNumber, string lastName, string firstName)
        {
            JArray ssrArray = new JArray();
            System.Collections.ObjectModel.ReadOnlyCollection<BookingFileManualSsr> manualSsrs = bookingFile.ManualSsrs;
            if (manualSsrs == null) return ssrArray;

            // Pattern to match DOCS text with passenger number and surname/firstname (e.g., P/...-1SURNAME/FIRSTNAME-...)
            string nameKey = passengerNumber + lastName + "/" + firstName;
            string docsPattern = "^P\\/.*-" + Regex.Escape(nameKey);
            Regex docsRegex = null;
            // With both names empty no regex is built, and every manual SSR with a qualifying
            // status is returned for the passenger, whoever it belongs to.
            if (!string.IsNullOrEmpty(lastName) || !string.IsNullOrEmpty(firstName))
                docsRegex = new Regex(docsPattern);

            HashSet<string> addedSsrs = new HashSet<string>();

            foreach (BookingFileManualSsr ssr in manualSsrs)
            {
                string statusCode = ssr.StatusCode ?? "";
                if (statusCode != "HK" && statusCode != "KK" && statusCode != "HI") continue;

                string ssrText = ssr.Text ?? "";

                // Check if SSR text matches passenger number and name
                if (docsRegex != null && !docsRegex.IsMatch(ssrText)) continue;

                // Avoid duplicates (multiple passengers may have same SSR)
                if (!addedSsrs.Add(ssrText)) continue;

                JObject ssrObj = new JObject();
                ssrObj["code"] = ssr.Code ?? "";
                ssrObj["status"] = statusCode;
                ssrObj["text"] = ssrText;
                // Manual SSRs carry no quantity, so the field is always empty to keep the same
                // shape as segment SSRs.
                ssrObj["quantity"] = "";

                ssrArray.Add(ssrObj);
            }

            return ssrArray;
        }

        // ── HOTELS ────────────────────────────────────────────────────────

        private JArray ExtractHotelSegments()
        {
            JArray hotels = new JArray();
            // A null hotel collection yields an empty array.
            if (bookingFile.HotelSegments == null) return hotels;

            foreach (HotelSegment segment in bookingFile.HotelSegments)
            {
                JObject hotel = new JObject();
                hotel["segment_number"] = segment.SegmentNumber;
                // Enum.GetName returns null for a value that is not a defined SegmentType member,
                // and "Hotel" is written in that case.
                hotel["segment_type"] = Enum.GetName(typeof(SegmentType), segment.SegmentType) ?? "Hotel";
                hotel["status_code"] = segment.StatusCode ?? "";
                hotel["vendor_code"] = segment.Vendor != null ? (segment.Vendor.Code ?? "") : "";
                // The vendor's short name is preferred; the full name is used only when ShortName
                // is null.
                hotel["vendor_name"] = segment.Vendor != null ? (segment.Vendor.ShortName ?? segment.Vendor.Name ?? "") : "";
                hotel["property_number"] = segment.PropertyNumber ?? "";
                hotel["hotel_name"] = segment.PropertyName ?? "";
                hotel["location"] = new JObject
                {
                    ["code"]        = segment.PropertyLocation != null ? (segment.PropertyLocation.Code ?? "") : "",
                    ["city_name"]   = segment.PropertyLocation != null ? (segment.PropertyLocation.CityName ?? "") : "",
                    ["country_code"]= segment.PropertyLocation != null ? (segment.PropertyLocation.CountryCode ?? "") : "",
                    ["country_name"]= segment.PropertyLocation != null ? (segment.PropertyLocation.CountryName ?? "") : "",
                    ["is_airport"]  = segment.PropertyLocation != null ? segment.PropertyLocation.IsAirport : false,
                };
                // The 'T' is quoted as a literal, and no time zone or offset is written.
                hotel["check_in"] = segment.StartDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss");
                hotel["check_out"] = segment.EndDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss");
                hotel["nights"] = segment.NumberOfNights;
                hotel["number_of_rooms"] = segment.NumberOfRooms;
                hotel["number_of_persons"] = segment.NumberOfPersons;
                hotel["rate_code"] = segment.RateCode ?? "";
                hotel["room_type"] = segment.ServiceCode ?? "";
                hotel["rate_amount"] = segment.RateAmount;
                hotel["rate_currency"] = segment.RateAmountCurrency ?? "";
                hotel["confirmation_number"] = segment.ConfirmationNumber ?? "";
                // The address, phone and fax are always empty strings, so the object keeps these
                // keys.
                hotel["address"] = "";
                hotel["phone"] = "";
                hotel["fax"] = "";

                hotels.Add(hotel);
            }

            return hotels;
        }

        // ── CAR RENTALS ───────────────────────────────────────────────────

        private JArray ExtractCarSegments()
        {
            JArray cars = new JArray();
            // A null car collection yields an empty array.
            if (bookingFile.CarRentalSegments == null) return cars;

            foreach (CarRentalSegment segment in bookingFile.CarRentalSegments)
            {
                JObject car = new JObject();
                car["segment_number"] = segment.SegmentNumber;
                car["segment_type"] = Enum.GetName(typeof(SegmentType), segment.SegmentType) ?? "CarRental";
                // Car segments read SegmentStatus, whereas hotels read StatusCode, but both are
                // written to status_code.
                car["status_code"] = segment.SegmentStatus ?? "";
                car["vendor_code"] = segment.Vendor != null ? (segment.Vendor.Code ?? "") : "";
                car["vendor_name"] = segment.Vendor != null ? (segment.Vendor.ShortName ?? segment.Vendor.Name ?? "") : "";
                // airport_name is filled only when the location is flagged as an airport;
                // otherwise it is "", even if the location has a name.
                car["start_location"] = new JObject
                {
                    ["code"]        = segment.Location != null ? (segment.Location.Code ?? "") : "",
                    ["city_name"]   = segment.Location != null ? (segment.Location.CityName ?? "") : "",
                    ["country_code"]= segment.Location != null ? (segment.Location.CountryCode ?? "") : "",
                    ["country_name"]= segment.Location != null ? (segment.Location.CountryName ?? "") : "",
                    ["is_airport"]  = segment.Location != null ? segment.Location.IsAirport : false,
                    ["airport_name"]= segment.Location != null && segment.Location.IsAirport ? (segment.Location.Name ?? "") : "",
                };
                car["end_location"] = new JObject
                {
                    ["code"]        = segment.DropLocation != null ? (segment.DropLocation.Code ?? "") : "",
                    ["city_name"]   = segment.DropLocation != null ? (segment.DropLocation.CityName ?? "") : "",
                    ["country_code"]= segment.DropLocation != null ? (segment.DropLocation.CountryCode ?? "") : "",
                    ["country_name"]= segment.DropLocation != null ? (segment.DropLocation.CountryName ?? "") : "",
                    ["is_airport"]  = segment.DropLocation != null ? segment.DropLocation.IsAirport : false,
                    ["airport_name"]= segment.DropLocation != null && segment.DropLocation.IsAirport ? (segment.DropLocation.Name ?? "") : "",
                };
                car["pickup_datetime"] = segment.StartDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss");
                car["dropoff_datetime"] = segment.EndDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss");
                // The raw pick-up and drop-off time strings are kept alongside the formatted
                // date-times.
                car["pickup_time"] = segment.PickUpTime ?? "";
                car["dropoff_time"] = segment.DropOffTime ?? "";
                car["number_of_cars"] = segment.SegmentNumberOfCars;
                // Without a car type, both the type string and the description become "".
                car["car_type"] = segment.CarType != null ? (segment.CarType.ToString() ?? "") : "";
                car["car_description"] = segment.CarType != null ? (segment.CarType.Description ?? "") : "";
                car["rate_code"] = segment.RateCode ?? "";
                car["confirmation_number"] = segment.ConfirmationNumber ?? "";

                cars.Add(car);
            }

            return cars;
        }

        // ── OTHER SEGMENTS ────────────────────────────────────────────────

        private JArray ExtractOtherSegments()
        {
            JArray others = new JArray();
            // A null segment collection yields an empty array.
            if (bookingFile.Segments == null) return others;

            foreach (Segment segment in bookingFile.Segments)
            {
                // Air, hotel and car segments are skipped here because the other extractors cover
                // them. Any segment that is not an OtherSegment is dropped as well.
                if (segment is AirSegment) continue;
                if (segment is HotelSegment) continue;
                if (segment is CarRentalSegment) continue;
                OtherSegment other = segment as OtherSegment;
                if (other == null) continue;
                JObject obj = new JObject();
                obj["segment_number"]   = other.SegmentNumber;
                obj["segment_type"]     = other.SegmentType.ToString();
                obj["segment_sub_type"] = other.SegmentSubtype ?? "";
                obj["status_code"]      = other.SegmentStatusCode ?? "";
                obj["vendor_code"]      = other.VendorCode ?? "";
                obj["vendor_name"]      = other.VendorCode ?? "";
                // The T is unquoted, but it is not a format specifier, so it is copied literally
                // and gives the same output as the quoted form used for hotels.
                obj["start_datetime"]   = other.StartDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                // An end date in year 1900 or earlier, such as DateTime.MinValue (year 1), is
                // written as "" rather than as a date.
                obj["end_datetime"]     = other.EndDateTime.Year > 1900 ? other.EndDateTime.ToString("yyyy-MM-ddTHH:mm:ss") : "";
                obj["number_of_persons"]= other.NumberOfPersons;
                obj["number_of_nights"] = other.NumberOfNights;
                obj["start_location"] = new JObject
                {
                    ["code"]        = other.StartLocation != null ? (other.StartLocation.Code ?? "") : "",
                    ["city_name"]   = other.StartLocation != null ? (other.StartLocation.CityName ?? "") : "",
                    ["country_code"]= other.StartLocation != null ? (other.StartLocation.CountryCode ?? "") : "",
                    ["country_name"]= other.StartLocation != null ? (other.StartLocation.CountryName ?? "") : "",
                    ["is_airport"]  = other.StartLocation != null && other.StartLocation.IsAirport,
                    ["airport_name"]= other.StartLocation != null && other.StartLocation.IsAirport ? (other.StartLocation.Name ?? "") : "",
                };
                obj["end_location"] = new JObject
                {
                    ["code"]        = other.EndLocation != null ? (other.EndLocation.Code ?? "") : "",
                    ["city_name"]   = other.EndLocation != null ? (other.EndLocation.CityName ?? "") : "",
                    ["country_code"]= other.EndLocation != null ? (other.EndLocation.CountryCode ?? "") : "",
                    ["country_name"]= other.EndLocation != null ? (other.EndLocation.CountryName ?? "") : "",
                    ["is_airport"]  = other.EndLocation != null && other.EndLocation.IsAirport,
                    ["airport_name"]= other.EndLocation != null && other.EndLocation.IsAirport ? (other.EndLocation.Name ?? "") : "",
                };
                // The segment description is exported as free_text, with "" when it is null.
                obj["free_text"] = other.Description ?? "";
                others.Add(obj);
            }

            return others;
        }
    }
}
