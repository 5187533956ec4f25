/*
 * Turns one captured itinerary into a JSON seed object. BuildSeed is the only public entry point.
 * It flattens air segments into display rows and a route string, then appends hotel, car and other
 * segments through per-kind mappers. It also adds the passenger mix, the passenger list, the filed
 * fare, the ticketing deadline, the fare quotes and the PNR itself. Every helper is private and
 * stateless and reads JTokens defensively, so absent or null values become empty strings, zero or
 * omitted keys. Dates go through TryIso, which accepts both JSON date tokens and parseable
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorrefen.Frontdesk.Sales
{
    // Shared shaper: turns a captured itinerary (one PNR, from any entry route) into the
    // booking-input seed JSON the Money Maker reads as INPUT_JSON — same shape as sales.json.
    static class SeedBuilder
    {
        /// <summary>
        /// A null capture returns an object holding only "error". Otherwise most keys are always
        /// set, but origin, destination, journey_summary, ticket_by and pnr appear only when their
        /// source values exist.
        /// </summary>
        public static JObject BuildSeed(CapturedItinerary cap)
        {
            JObject seed = new JObject();
            if (cap == null) { seed["error"] = "No booking file open"; return seed; }

            seed["record_locator"] = cap.RecordLocator ?? "";
            seed["pcc"] = cap.Pcc ?? "";
            // Derived from the locator, so a null or empty locator reports the booking as unsaved.
            seed["saved"] = !string.IsNullOrEmpty(cap.RecordLocator);

            // An absent PNR becomes an empty object, so the lookups below yield null instead of
            // throwing. A missing or non-array air_segments yields no rows.
            JObject pnr = cap.Pnr ?? new JObject();
            JArray airSeg = pnr["air_segments"] as JArray ?? new JArray();

            // Air segments — flat shape the Money Maker menus against.
            JArray flights = new JArray();
            // Collects the route stops: the first non-empty origin, then every non-empty
            // destination in segment order.
            List<string> airports = new List<string>();
            foreach (JToken t in airSeg)
            {
                // Entries that are not objects are skipped here and in RebookSegmentsJson alike,
                // so both arrays keep the same air order.
                JObject s = t as JObject; if (s == null) continue;
                string org = LocCode(s["origin"]), dst = LocCode(s["destination"]);
                DateTime dep, arr; bool okD = TryIso(s["departure"], out dep), okA = TryIso(s["arrival"], out arr);
                JObject fo = new JObject();
                fo["flight"] = BuildFlight(s);
                // Unparseable or missing times become empty strings rather than a default date.
                fo["date"] = okD ? dep.ToString("dd MMM", CultureInfo.InvariantCulture) : "";
                fo["from"] = org;
                fo["to"] = dst;
                fo["depart"] = okD ? dep.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
                fo["arrive"] = okA ? arr.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
                fo["status"] = s["status_code"] != null ? s["status_code"].ToString() : "";
                flights.Add(fo);
                // Example: JFK→LHR then LGW→DXB gives [JFK, LHR, DXB], so a change of airport
                // between segments is not shown in the route.
                if (airports.Count == 0 && !string.IsNullOrEmpty(org)) airports.Add(org);
                if (!string.IsNullOrEmpty(dst)) airports.Add(dst);
            }
            seed["route"] = string.Join(" → ", airports);                                  // JFK → DXB
            // Passive segments: hotel, car, other — added alongside air so the
            // Trip Planner can place stays on the corridor.
            AppendPassive(flights, pnr["hotel_segments"] as JArray, MapHotel);
            AppendPassive(flights, pnr["car_segments"] as JArray, MapCar);
            AppendPassive(flights, pnr["other_segments"] as JArray, MapOther);
            seed["segments"] = flights;
            // Built from the same air array as the rows above, but with a full yyyy-MM-dd date and
            // the booking class.
            seed["rebook_segments"] = RebookSegmentsJson(airSeg);
            if (!string.IsNullOrEmpty(cap.Origin)) seed["origin"] = cap.Origin;
            if (!string.IsNullOrEmpty(cap.Destination)) seed["destination"] = cap.Destination;
            if (!string.IsNullOrEmpty(cap.Origin) && !string.IsNullOrEmpty(cap.Destination))
                seed["journey_summary"] = cap.Origin + " → " + cap.Destination;

            // Pax + passengers
            PaxMix pax = cap.PaxMix ?? new PaxMix { Adults = 1, Children = 0, Infants = 0 };
            JObject paxObj = new JObject();
            paxObj["adults"] = pax.Adults; paxObj["children"] = pax.Children; paxObj["infants"] = pax.Infants;
            seed["pax_mix"] = paxObj;

            JArray passengers = new JArray();
            if (cap.Passengers != null)
            {
                // Numbers passengers from 1 in list order, not from any number stored in the PNR.
                int n = 0;
                foreach (PassengerRef pr in cap.Passengers)
                {
                    n++;
                    JObject p = new JObject();
                    p["passenger_number"] = n;
                    p["name"] = pr.Name ?? "";
                    // An empty passenger type defaults to "ADT". The optional name and contact
                    // fields below are left out when empty rather than written as "".
                    p["passenger_type"] = string.IsNullOrEmpty(pr.PassengerType) ? "ADT" : pr.PassengerType;
                    if (!string.IsNullOrEmpty(pr.Title)) p["title"] = pr.Title;
                    if (!string.IsNullOrEmpty(pr.FirstName)) p["first_name"] = pr.FirstName;
                    if (!string.IsNullOrEmpty(pr.LastName)) p["last_name"] = pr.LastName;
                    if (!string.IsNullOrEmpty(pr.Email)) p["email"] = pr.Email;
                    if (!string.IsNullOrEmpty(pr.Phone)) p["phone"] = pr.Phone;
                    passengers.Add(p);
                }
            }
            seed["passengers"] = passengers;

            // Filed fare (suggested baseline): total = base + taxes
            OptionMoney m = cap.SuggestedMoney ?? new OptionMoney();
            JObject fare = new JObject();
            fare["base"] = m.BaseFare;
            fare["taxes"] = m.Taxes;
            // A positive stored total wins; otherwise it is computed. Example: base 400, taxes
            // 85.5, total 0 gives 485.5.
            fare["total"] = m.TotalFare > 0 ? m.TotalFare : (m.BaseFare + m.Taxes);
            // Defaults to "USD" when no currency was captured.
            fare["currency"] = string.IsNullOrEmpty(cap.Currency) ? "USD" : cap.Currency;
            seed["filed_fare"] = fare;

            // Ticketing deadline as YYYY-MM-DD if parseable.
            JToken tl = pnr["ticket_time_limit"];
            DateTime td;
            // TryIso already rejects null, and this guard also rejects an empty string. When
            // parsing fails, ticket_by is left out entirely.
            if (tl != null && tl.Type != JTokenType.Null && !string.IsNullOrEmpty(tl.ToString())
                && TryIso(tl, out td))
                seed["ticket_by"] = td.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // Falls back to an empty array so readers can always iterate fare_quotes.
            seed["fare_quotes"] = cap.FareQuotes ?? new JArray();

            // Full PNR the passenger dictionary and segment menu read directly.
            if (cap.Pnr != null) seed["pnr"] = cap.Pnr;
            return seed;
        }

        /// <summary>Builds one JSON object per itinerary air segment.</summary>
        private static JArray RebookSegmentsJson(JArray airSegments)
        {
            // A null input gives an empty array. Each object segment yields exactly one entry,
            // with missing fields as empty strings.
            JArray a = new JArray();
            if (airSegments == null) { return a; }
            foreach (JToken t in airSegments)
            {
                JObject s = t as JObject;
                if (s == null) { continue; }
                DateTime dep;
                bool okD = TryIso(s["departure"], out dep);
                JObject one = new JObject();
                one["carrier"] = s["carrier_code"] != null ? s["carrier_code"].ToString() : "";
                one["flight_number"] = s["flight_number"] != null ? s["flight_number"].ToString() : "";
                one["booking_class"] = s["booking_class"] != null ? s["booking_class"].ToString() : "";
                one["departure_date"] = okD ? dep.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
                one["origin"] = LocCode(s["origin"]);
                one["destination"] = LocCode(s["destination"]);
                a.Add(one);
            }
            return a;
        }

        private static string BuildFlight(JObject s)
        {
            string carrier = s["carrier_code"] != null ? s["carrier_code"].ToString() : "";
            string num = s["flight_number"] != null ? s["flight_number"].ToString() : "";
            // Trim removes the joining space when one part is missing: "EK" and "202" give "EK
            // 202", "EK" alone gives "EK", and neither gives "".
            return (carrier + " " + num).Trim();
        }

        private static string LocCode(JToken loc)
        {
            JObject o = loc as JObject;
            // Accepts either a location object with a "code" or a plain value such as "JFK". An
            // object without "code" falls through to its JSON text.
            if (o != null && o["code"] != null) return o["code"].ToString();
            return loc == null ? "" : loc.ToString();
        }

        private static bool TryIso(JToken t, out DateTime dt)
        {
            dt = default(DateTime);
            if (t == null || t.Type == JTokenType.Null) return false;
            // A token already typed as a date is cast directly; anything else is parsed as text
            // with the invariant culture.
            if (t.Type == JTokenType.Date) { dt = (DateTime)t; return true; }
            return DateTime.TryParse(t.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
        }

        // Emit one flat, Trip Planner-shaped JSON object per passive segment.
        // These live in their own pnr.*_segments arrays and must be MAPPED into seed segments.
        // Null/empty arrays safe.
        private static void AppendPassive(JArray target, JArray source, Func<JObject, JObject> map)
        {
            // A null source adds nothing. Non-object entries are skipped, and mapped rows keep
            // their source order.
            if (source == null) return;
            foreach (JToken t in source)
            {
                JObject s = t as JObject; if (s == null) continue;
                target.Add(map(s));
            }
        }

        // True double for the "cost" field.
        private static JObject MapHotel(JObject h)
        {
            // Nights are truncated to an int. Cost is rate × nights when nights is positive and
            // the bare rate otherwise, rounded to 2 places. Example: rate 129.99, nights 3 gives
            // 389.97.
            int nights = (int)DblOf(h["nights"]);
            double rate = DblOf(h["rate_amount"]);
            JObject o = new JObject();
            o["kind"] = "hotel";
            o["hotel_name"] = Str(h["hotel_name"]);
            o["city"] = CityOf(h["location"]);
            o["check_in"] = FmtDate(h["check_in"]);
            o["check_out"] = FmtDate(h["check_out"]);
            o["nights"] = nights;
            o["room"] = Str(h["room_type"]);
            o["status"] = Str(h["status_code"]);
            o["cost"] = Math.Round(nights > 0 ? rate * nights : rate, 2);
            return o;
        }

        private static JObject MapCar(JObject c)
        {
            JObject o = new JObject();
            o["kind"] = "car";
            o["vendor"] = Str(c["vendor_name"]);
            // Pickup and dropoff hold city names, not location codes, and are empty when the
            // location is not an object.
            o["pickup"] = CityOf(c["start_location"]);
            o["dropoff"] = CityOf(c["end_location"]);
            o["pickup_date"] = FmtDate(c["pickup_datetime"]);
            o["dropoff_date"] = FmtDate(c["dropoff_datetime"]);
            o["car_type"] = Str(c["car_type"]);
            o["status"] = Str(c["status_code"]);
            return o;
        }

        private static JObject MapOther(JObject x)
        {
            JObject o = new JObject();
            o["kind"] = "other";
            // The free text becomes the description; other segments carry only a city, a date and
            // a status.
            o["description"] = Str(x["free_text"]);
            o["city"] = CityOf(x["start_location"]);
            o["date"] = FmtDate(x["start_datetime"]);
            o["status"] = Str(x["status_code"]);
            return o;
        }

        private static string Str(JToken t)
        {
            // A JSON null becomes "" instead of its text form.
            if (t == null || t.Type == JTokenType.Null) return "";
            return t.ToString();
        }

        // location OBJECT -> nested city_name.
        private static string CityOf(JToken loc)
        {
            JObject o = loc as JObject;
            // Only a location object with a city_name yields a value; plain strings and objects
            // without city_name give "".
            if (o == null || o["city_name"] == null) return "";
            return o["city_name"].ToString();
        }

        // "2026-06-06T00:00:00Z" -> "06 Jun"; unparseable passes the raw string through.
        private static string FmtDate(JToken t)
        {
            DateTime dt;
            // A null or missing token gives "". The formatted date drops the year and the time.
            if (!TryIso(t, out dt)) return Str(t);
            return dt.ToString("dd MMM", CultureInfo.InvariantCulture);
        }

        private static double DblOf(JToken t)
        {
            double d;
            // Objects and arrays are not JValues, so they give null text, fail the parse and
            // return 0. NumberStyles.Any accepts grouping, so "1,250.50" parses to 1250.5.
            if (t == null || !double.TryParse((t as JValue)?.ToString(CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return 0;
            return d;
        }
    }
}
