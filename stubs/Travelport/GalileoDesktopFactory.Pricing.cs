// Stand-in for Travelport TravelData's Galileo desktop connection (the GDS, not served): pricing an
// itinerary, answered from the filed fares of the booking open in the work area.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Travelport.TravelData.Search;

namespace Travelport.TravelData.Factory
{
    public partial class GalileoDesktopFactory
    {
        /// <summary>
        /// Prices the criteria's passengers over the segments from the open booking's filed fares:
        /// a fare counts once for each of its passengers asked for, when all its segments are asked
        /// for. The amounts are in the requested currency when the session has a rate to it from
        /// every fare's currency, otherwise in the first fare's; null when no fare applies.
        /// </summary>
        public override AirfareQuote GetFareQuoteBasedOnItinerary(AirfareSearchCriteria criteria, Collection<AirSegment> segments, ClassOfService classOfService)
        {
            BookingFile open = OpenBooking;
            if (open == null || criteria == null) return null;
            HashSet<int> asked = new HashSet<int>((segments ?? criteria.AirSegments).Select(s => s.SegmentNumber));
            HashSet<int> people = new HashSet<int>(criteria.Passengers.Select(p => p.PassengerNumber));

            List<AirFiledFare> fares = new List<AirFiledFare>();
            foreach (AirFiledFareQuote filed in open.FiledFares)
            {
                foreach (AirFiledFare fare in filed.Fares)
                {
                    List<int> covered = fare.SegmentInformation.Select(s => s.SegmentNumber).ToList();
                    if (covered.Count == 0) covered = filed.SegmentNumbers.ToList();
                    if (covered.Count > 0 && covered.All(asked.Contains) && fare.Passengers.Any(p => people.Contains(p.PassengerNumber)))
                    {
                        fares.Add(fare);
                    }
                }
            }
            if (fares.Count == 0) return null;

            string wanted = criteria.Currency != null ? criteria.Currency.Code : null;
            string priceIn = !string.IsNullOrEmpty(wanted) && fares.All(f => Rate(CurrencyOf(f), wanted) > 0) ? wanted : CurrencyOf(fares[0]);
            double baseTotal = 0, taxTotal = 0;
            foreach (AirFiledFare fare in fares)
            {
                int count = fare.Passengers.Count(p => people.Contains(p.PassengerNumber));
                double rate = Rate(CurrencyOf(fare), priceIn);
                bool foreignBase = !string.IsNullOrEmpty(fare.BaseAmountCurrency) && fare.BaseAmountCurrency != CurrencyOf(fare);
                double baseAmount = foreignBase ? (fare.EquivalentAmount ?? fare.TotalAmount - fare.TaxAmount) : fare.BaseAmount;
                baseTotal += count * rate * baseAmount;
                taxTotal += count * rate * fare.TaxAmount;
            }
            return new AirfareQuote
            {
                TotalBaseFareAmount = Math.Round(baseTotal, 2),
                TotalTaxAmount = Math.Round(taxTotal, 2),
                TotalFareAmount = Math.Round(baseTotal + taxTotal, 2),
                TotalFareCurrency = priceIn,
                Fares = new ReadOnlyCollection<AirFiledFare>(fares)
            };
        }

        /// <summary>The currency a fare's total is in.</summary>
        private static string CurrencyOf(AirFiledFare fare)
        {
            return fare.TotalAmountCurrency ?? fare.EquivalentAmountCurrency ?? fare.BaseAmountCurrency;
        }

        private double Rate(string from, string to)
        {
            return GetCurrencyExchangeRate(new Currency(from), new Currency(to));
        }
    }
}
