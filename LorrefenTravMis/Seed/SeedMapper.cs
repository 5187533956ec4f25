/*
 * Turns a PNR JSON object, its filed fares and already parsed DI lines into one JSON seed object
 * built from plain strings, numbers, arrays and nulls. Build maps the segments first and keeps an
 * index of them by segment number. Fares then uses that index to give each fare row the miles and
 * leg carbon of the segments it quotes. The carbon and currency of each fare row then feed the
 * overall co2_kg and the exchange rate. Passengers, contacts and dates are read straight from the
 * PNR through small scalar helpers. These helpers turn missing, null or unparseable values into
 * empty text, zero or JSON null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lorrefen.TravMis.Mis;
using Newtonsoft.Json.Linq;

namespace Lorrefen.TravMis.Seed
{
    /// <summary>
    /// Builds the seed object for the MIS from a PNR, its filed fares and its DI lines. This covers the
    /// passengers, the contacts, the segments, and the fares with their carbon and miles. It adds an
    /// exchange rate only when every fare is in the base currency.
    /// </summary>
    public static class SeedMapper
    {
        /// <summary>
        /// A null pnr or filedFares is replaced by an empty container, so missing input yields
        /// empty arrays and nulls. Segments must run before Fares, because Fares looks segments up
        /// by number in segs.Raw.
        /// </summary>
        public static JObject Build(JObject pnr, JArray filedFares, string destinationCode, string agentSign, string baseCurrency, IList<DiLine> diLines)
        {
            JObject p = pnr ?? new JObject();
            SegResult segs = Segments(p);
            FareResult fares = Fares(p, filedFares ?? new JArray(), segs.Raw);

            // Stays null unless at least one fare row saw a carbon value, and then sums every such
            // row. Rows 12.5, null and 7.5 give "20.00". Rows are per passenger, so a fare quoted
            // for two passengers adds its carbon twice.
            decimal? airCo2 = null;
            foreach (FareRow r in fares.Rows)
            {
                if (r.Co2 != null)
                {
                    airCo2 = (airCo2 ?? 0m) + r.Co2.Value;
                }
            }

            JObject o = new JObject();
            o["record_locator"] = Str(p["record_locator"]);
            o["pcc"] = Str(p["pcc"]);
            // An empty agent sign, like an empty destination code below, is written as JSON null
            // rather than "".
            o["agent_sign"] = string.IsNullOrEmpty(agentSign) ? (JToken)JValue.CreateNull() : agentSign;
            o["passengers"] = Passengers(p);
            o["phones"] = Distinct(p, "phone", delegate(string v) { return new JObject { ["number"] = v, ["type"] = JValue.CreateNull() }; });
            o["emails"] = Distinct(p, "email", delegate(string v) { return v; });
            o["created_date"] = CreatedDate(Str(p["booking_date"]));
            o["destination"] = string.IsNullOrEmpty(destinationCode) ? (JToken)JValue.CreateNull() : destinationCode;
            o["destination_country"] = JValue.CreateNull(); // airport -> country is not in the PNR
            o["journey_scope"] = segs.Scope == null ? (JToken)JValue.CreateNull() : segs.Scope;
            o["segments"] = segs.Mapped;
            o["fares"] = fares.Json;
            o["co2_kg"] = airCo2 == null ? (JToken)JValue.CreateNull() : Money(airCo2.Value);
            o["exchange_rate"] = ExchangeRate(fares.Rows, baseCurrency);

            // DI lines are copied in the order given, with their line number and text. A null list
            // gives an empty array.
            JArray di = new JArray();
            if (diLines != null)
            {
                foreach (DiLine d in diLines)
                {
                    di.Add(new JObject { ["line"] = d.Line, ["text"] = d.Text });
                }
            }
            o["di_lines"] = di;
            return o;
        }

        // ---------------------------------------------------------------------------------- segments

        private sealed class SegResult
        {
            public JArray Mapped;
            public string Scope;
            /// <summary>
            /// Maps segment number to the source segment object. A repeated number keeps the last
            /// segment, although Mapped lists both.
            /// </summary>
            public Dictionary<int, JObject> Raw;
        }

        private static SegResult Segments(JObject pnr)
        {
            JArray mapped = new JArray();
            Dictionary<int, JObject> raw = new Dictionary<int, JObject>();
            bool intl = false;
            bool anyLeg = false;
            bool allDomestic = true;

            JArray segs = pnr["air_segments"] as JArray;
            if (segs != null)
            {
                foreach (JObject seg in segs.OfType<JObject>())
                {
                    bool segIntl = false;
                    JArray legs = seg["legs"] as JArray;
                    if (legs != null)
                    {
                        foreach (JObject leg in legs.OfType<JObject>())
                        {
                            string d = Str(leg["domestic_or_international"]).Trim().ToUpperInvariant();
                            anyLeg = true;
                            if (d == "I") segIntl = true;
                            if (d != "D") allDomestic = false;
                        }
                    }
                    if (segIntl) intl = true;

                    // A missing or non-integer segment number becomes 0 and shares that key in
                    // Raw.
                    int n = Int(seg["segment_number"]);
                    raw[n] = seg;
                    mapped.Add(new JObject
                    {
                        ["number"] = n,
                        ["origin"] = Code(seg["origin"]),
                        ["destination"] = Code(seg["destination"]),
                        ["carrier"] = Str(seg["carrier_code"]),
                        ["flight"] = Str(seg["flight_number"]),
                        ["departure"] = Str(seg["departure"]),
                        ["international"] = segIntl
                    });
                }
            }

            // Null rather than 'DOMESTIC' when no leg says which it is.
            string scope = intl ? "INTERNATIONAL" : (anyLeg && allDomestic ? "DOMESTIC" : null);
            return new SegResult { Mapped = mapped, Scope = scope, Raw = raw };
        }

        // ------------------------------------------------------------------------------------ fares

        private sealed class FareRow
        {
            public string Currency;
            public decimal? Co2;
        }

        private sealed class FareResult
        {
            public JArray Json = new JArray();
            public List<FareRow> Rows = new List<FareRow>();
        }

        private static FareResult Fares(JObject pnr, JArray filedFares, Dictionary<int, JObject> segments)
        {
            // Ordered by fq_number, then by passenger. A fare quoted against two passengers becomes two
            // rows, one per passenger.
            List<KeyValuePair<int, JObject>> pairs = new List<KeyValuePair<int, JObject>>();
            // Keyed "fq/passenger", so a passenger listed twice on one fare yields one row. When
            // two fares share an fq_number, a passenger number they share keeps only the first
            // fare in sort order.
            HashSet<string> dedup = new HashSet<string>();

            foreach (JObject fq in filedFares.OfType<JObject>().OrderBy(delegate(JObject f) { return Int(f["fq_number"]); }))
            {
                JArray pax = fq["passenger_numbers"] as JArray;
                // A fare without a passenger_numbers array produces no row at all.
                if (pax == null) continue;
                foreach (JToken t in pax)
                {
                    if (dedup.Add(Int(fq["fq_number"]) + "/" + Int(t)))
                    {
                        pairs.Add(new KeyValuePair<int, JObject>(Int(t), fq));
                    }
                }
            }

            // Fare 2 for passengers 3 and 1, with fare 1 for passenger 2, gives rows (1,2), (2,1),
            // (2,3).
            List<KeyValuePair<int, JObject>> ordered = pairs
                .OrderBy(delegate(KeyValuePair<int, JObject> x) { return Int(x.Value["fq_number"]); })
                .ThenBy(delegate(KeyValuePair<int, JObject> x) { return x.Key; })
                .ToList();

            // A later passenger with the same number overwrites the earlier name. A fare passenger
            // with no entry here gets passenger_name null.
            Dictionary<int, string> names = new Dictionary<int, string>();
            JArray passengers = pnr["passengers"] as JArray;
            if (passengers != null)
            {
                foreach (JObject ps in passengers.OfType<JObject>())
                {
                    names[Int(ps["passenger_number"])] = PaxName(ps);
                }
            }

            FareResult o = new FareResult();
            foreach (KeyValuePair<int, JObject> pr in ordered)
            {
                int pn = pr.Key;
                JObject fq = pr.Value;

                JArray segNums = new JArray();
                decimal co2 = 0m;
                bool sawCo2 = false;
                decimal miles = 0m;
                bool sawMiles = false;

                JArray sns = fq["segment_numbers"] as JArray;
                if (sns != null)
                {
                    foreach (JToken t in sns)
                    {
                        int n = Int(t);
                        // The number is listed even when no segment carries it. Such a number adds
                        // no miles or carbon.
                        segNums.Add(n);

                        JObject seg;
                        if (segments.TryGetValue(n, out seg))
                        {
                            // Carbon and miles are stored per segment in the PNR. They are attributed
                            // to a fare through its segment numbers.
                            decimal mm;
                            // Only positive miles count. Any parseable carbon, zero included,
                            // marks the row as having carbon. Segments with 0 miles and 0 carbon
                            // give miles null but co2_kg "0.00".
                            if (TryDecimal(seg["flown_miles"], out mm) && mm > 0m) { miles += mm; sawMiles = true; }

                            JArray legs = seg["legs"] as JArray;
                            if (legs != null)
                            {
                                foreach (JObject leg in legs.OfType<JObject>())
                                {
                                    decimal g;
                                    if (TryDecimal(leg["carbon_emission_economy"], out g)) { co2 += g; sawCo2 = true; }
                                }
                            }
                        }
                    }
                }

                string ccy = Str(fq["currency"]);
                // The row keeps currency and carbon so that Build can total the carbon and
                // ExchangeRate can compare currencies.
                o.Rows.Add(new FareRow { Currency = ccy, Co2 = sawCo2 ? (decimal?)co2 : null });
                o.Json.Add(new JObject
                {
                    ["fq_number"] = Int(fq["fq_number"]),
                    ["passenger_number"] = pn,
                    ["passenger_name"] = names.ContainsKey(pn) ? (JToken)names[pn] : JValue.CreateNull(),
                    ["currency"] = ccy,
                    ["filed"] = MoneyText(fq["base"]),
                    ["taxes"] = MoneyText(fq["taxes"]),
                    ["segments"] = segNums,
                    ["co2_kg"] = sawCo2 ? (JToken)Money(co2) : JValue.CreateNull(),
                    ["miles"] = sawMiles ? (JToken)Money(miles) : JValue.CreateNull()
                });
            }
            return o;
        }

        /// <summary>
        /// Returns a rate only when there is at least one fare and every fare's currency equals the
        /// base. Base " usd" with all fares "USD" gives {from USD, to USD, rate "1"}, while a
        /// single EUR fare gives null. Currency is never null here because Str returns "" for
        /// missing values.
        /// </summary>
        private static JToken ExchangeRate(List<FareRow> rows, string baseCurrency)
        {
            if (rows.Count == 0 || string.IsNullOrWhiteSpace(baseCurrency))
            {
                return JValue.CreateNull();
            }
            string b = baseCurrency.Trim().ToUpperInvariant();
            foreach (FareRow r in rows)
            {
                if (!string.Equals(r.Currency.Trim(), b, StringComparison.OrdinalIgnoreCase))
                {
                    return JValue.CreateNull();
                }
            }
            return new JObject { ["from"] = b, ["to"] = b, ["rate"] = "1" };
        }

        // ------------------------------------------------------------------------------ passengers

        private static JArray Passengers(JObject pnr)
        {
            JArray o = new JArray();
            JArray passengers = pnr["passengers"] as JArray;
            if (passengers == null)
            {
                return o;
            }
            foreach (JObject p in passengers.OfType<JObject>())
            {
                // An empty passenger type is written as null rather than "".
                string t = Str(p["passenger_type"]);
                o.Add(new JObject
                {
                    ["number"] = Int(p["passenger_number"]),
                    ["name"] = PaxName(p),
                    ["type"] = t.Length == 0 ? (JToken)JValue.CreateNull() : t
                });
            }
            return o;
        }

        /// <summary>
        /// Last "SMITH" and first "JOHN" give "SMITH/JOHN". With one part blank only the other is
        /// returned, and with both blank the result is "".
        /// </summary>
        private static string PaxName(JObject p)
        {
            string last = Str(p["last_name"]).Trim();
            string first = Str(p["first_name"]).Trim();
            if (first.Length == 0) return last;
            if (last.Length == 0) return first;
            return last + "/" + first;
        }

        private static JArray Distinct(JObject pnr, string key, Func<string, JToken> make)
        {
            // OrdinalIgnoreCase, so a value that differs only in case is listed once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            JArray o = new JArray();
            JArray passengers = pnr["passengers"] as JArray;
            if (passengers == null)
            {
                return o;
            }
            foreach (JObject p in passengers.OfType<JObject>())
            {
                string v = Str(p[key]).Trim();
                if (v.Length == 0 || !seen.Add(v)) continue;
                o.Add(make(v));
            }
            return o;
        }

        // ------------------------------------------------------------------------------- scalars

        private static JToken CreatedDate(string bookingDate)
        {
            // Parsed with the invariant culture, and the time of day is dropped. Empty or
            // unparseable text gives null.
            DateTime d;
            return DateTime.TryParse(bookingDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? (JToken)d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : JValue.CreateNull();
        }

        /// <summary>
        /// A location given as an object yields its "code" field. Any other token is returned as
        /// text.
        /// </summary>
        private static string Code(JToken loc)
        {
            var o = loc as JObject;
            return o == null ? Str(loc) : Str(o["code"]);
        }

        private static string Str(JToken t)
        {
            // Missing tokens and JSON nulls both become "", so callers can trim and measure length
            // without null checks.
            return t != null && t.Type != JTokenType.Null ? t.ToString() : "";
        }

        private static int Int(JToken t)
        {
            int v;
            // Empty, non-integer or fractional text such as "1.5" becomes 0, so such numbers all
            // read as 0.
            return t != null && int.TryParse(t.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private static bool TryDecimal(JToken t, out decimal v)
        {
            v = 0m;
            // Only a JValue is parsed. An array or object passes null to TryParse and fails.
            // NumberStyles.Float accepts a sign, a decimal point and an exponent such as "1e3",
            // but not a thousands separator as in "1,000".
            return t != null && t.Type != JTokenType.Null
                && decimal.TryParse((t as JValue)?.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private static string MoneyText(JToken t)
        {
            decimal v;
            // Unlike carbon and miles, an unparseable amount is written as "0.00" rather than
            // null.
            return TryDecimal(t, out v) ? Money(v) : "0.00";
        }

        private static string Money(decimal v)
        {
            // Rounds half away from zero with a dot separator: 2.345 gives "2.35" and -2.345 gives
            // "-2.35".
            return Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
