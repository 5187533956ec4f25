using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using Travelport.TravelData;   // BookingFile, AirFiledFareQuote, AirFiledFare, AirFiledFareSegment, Person
using Travelport.TravelData.Factory;
using Lorrefen.TravMis.Common;

namespace Lorrefen.TravMis.Seed
{
    /// <summary>
    /// Reads the booking file's filed fare quotes into a JSON array, one entry per fare,
    /// with quote number, currency, passenger numbers, base, taxes and segment numbers.
    ///
    /// Returns an empty array when unavailable; never throws into the command flow.
    /// </summary>
    public static class FiledFareReader
    {
        public static JArray Read(BookingFile bf)
        {
            var arr = new JArray();
            try
            {
                if (bf == null || bf.FiledFares == null)
                    return arr;

                var factory = Helper.GetDesktopFactory();
                if (factory == null)
                    return arr;

                var nums = new Collection<int>();
                foreach (AirFiledFareQuote f in bf.FiledFares)
                    nums.Add(f.Number);
                if (nums.Count == 0)
                    return arr;

                BookingFile full = factory.RetrieveCurrentBookingFile(nums);
                if (full == null || full.FiledFares == null)
                    return arr;

                foreach (AirFiledFareQuote ff in full.FiledFares)
                {
                    if (ff.Fares == null) continue;
                    foreach (AirFiledFare fare in ff.Fares)
                    {
                        var pax = new JArray();
                        if (fare.Passengers != null)
                            foreach (Person p in fare.Passengers)
                                if (p != null) pax.Add(p.PassengerNumber);

                        var segs = new JArray();
                        if (fare.SegmentInformation != null)
                            foreach (AirFiledFareSegment s in fare.SegmentInformation)
                                if (s != null) segs.Add(s.SegmentNumber);

                        // Total falls back to base plus taxes when no total is given.
                        double taxes = fare.TaxAmount;
                        double total = fare.TotalAmount > 0d ? fare.TotalAmount : (fare.BaseAmount + taxes);
                        string cur = !string.IsNullOrEmpty(fare.TotalAmountCurrency)
                            ? fare.TotalAmountCurrency
                            : fare.BaseAmountCurrency;

                        // If the total is in a different currency than the base, the base is taken
                        // from EquivalentAmount when present, otherwise from total minus taxes.
                        bool tailConverted = !string.IsNullOrEmpty(fare.TotalAmountCurrency)
                            && !string.Equals(fare.TotalAmountCurrency, fare.BaseAmountCurrency, StringComparison.OrdinalIgnoreCase);
                        double fareBaseForTicket = fare.BaseAmount;
                        if (tailConverted)
                        {
                            fareBaseForTicket = fare.EquivalentAmount.GetValueOrDefault() > 0d
                                ? fare.EquivalentAmount.Value
                                : Math.Max(0d, total - taxes);
                        }

                        arr.Add(new JObject
                        {
                            ["fq_number"] = ff.Number,
                            ["currency"] = cur ?? "",
                            ["passenger_numbers"] = pax,
                            ["base"] = Money(fareBaseForTicket),
                            ["taxes"] = Money(taxes),
                            ["segment_numbers"] = segs
                        });
                    }
                }
                return arr;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("FiledFareReader.Read", ex, null);
                return new JArray();
            }
        }

        private static string Money(double v)
        {
            return Math.Round((decimal)v, 2, MidpointRounding.AwayFromZero)
                      .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
