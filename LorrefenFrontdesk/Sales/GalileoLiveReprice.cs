using System;
using System.Collections.ObjectModel;
using System.Linq;
using Lorrefen.Frontdesk.Common;
using Lorrefen.TravMis.Common;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Travelport.TravelData.Search;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// Re-price an existing booking against the Galileo host.
    ///
    /// <para>Builds a fresh <c>AirfareSearchCriteria</c> from the booking's own segments
    /// and passengers and prices it with <c>GetFareQuoteBasedOnItinerary</c>. When a
    /// three-letter currency is given it is requested from the host; if the host prices
    /// in a different currency the result is flagged with <c>CurrencyMismatch</c>.</para>
    ///
    /// <para>Returns null when no host session is available or the host priced nothing;
    /// callers keep the stored fare in that case rather than guessing.</para>
    /// </summary>
    internal static class GalileoLiveReprice
    {
        internal sealed class Result
        {
            internal double Total;
            internal string Currency;
            internal DateTime? TicketBy;
            internal double BaseFare;
            internal double Taxes;
            internal bool CurrencyMismatch;
        }

        internal static Result Reprice(BookingFile bf, string currency)
        {
            if (bf == null || bf.AirSegments == null || bf.AirSegments.Count == 0) return null;

            GalileoDesktopFactory factory = Helper.GetDesktopFactory();
            if (factory == null)
            {
                return null;
            }

            AirfareSearchCriteria asc = new AirfareSearchCriteria();
            Collection<AirSegment> segs = new Collection<AirSegment>();
            foreach (AirSegment s in bf.AirSegments) segs.Add(s);
            asc.AirSegments = segs;
            if (bf.Passengers != null && asc.Passengers != null)
            {
                foreach (Person pax in bf.Passengers) asc.Passengers.Add(pax);
            }
            asc.ApplyExistingTicketingModifiers = true;

            string requested = (currency ?? string.Empty).Trim().ToUpperInvariant();
            if (requested.Length == 3)
            {
                asc.Currency = new Currency(requested);
            }

            AirfareQuote quote;
            try
            {
                quote = factory.GetFareQuoteBasedOnItinerary(asc, segs, default(ClassOfService));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warn("LiveReprice", "GetFareQuoteBasedOnItinerary threw: " + ex.Message, new { bf.RecordLocator });
                throw;
            }

            if (quote == null || quote.TotalFareAmount <= 0)
            {
                DiagnosticLog.Info("LiveReprice", new { bf.RecordLocator, Reason = "no fare returned" });
                return null;
            }

            Result r = new Result();
            r.Total = Math.Round(quote.TotalFareAmount, 2);
            r.Currency = quote.TotalFareCurrency;
            r.BaseFare = Math.Round(quote.TotalBaseFareAmount, 2);
            r.Taxes = Math.Round(quote.TotalTaxAmount, 2);
            r.TicketBy = GalileoFareService.EarliestTicketDate(quote);

            string priced = (r.Currency ?? string.Empty).Trim().ToUpperInvariant();
            if (requested.Length == 3 && priced.Length == 3 && priced != requested)
            {
                r.CurrencyMismatch = true;
                DiagnosticLog.Warn("LiveReprice", "host priced in " + priced + " but the stored fare is " + requested + " — not comparable", new { bf.RecordLocator, r.Total });
                return r;
            }

            DiagnosticLog.Info("LiveReprice", new { bf.RecordLocator, Total = r.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), r.Currency, Passengers = (bf.Passengers != null) ? bf.Passengers.Count : 0, Segments = segs.Count });
            return r;
        }
    }
}
