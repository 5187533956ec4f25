using System;
using System.Linq;
using Lorrefen.TravMis.Seed;
using Newtonsoft.Json.Linq;
using Travelport.TravelData;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// Reads fares from the Galileo host: the booking's filed fares as the per-quote fare
    /// records of the pnr-sync payload, and the ticket-by date of a host quote.
    /// </summary>
    internal static class GalileoFareService
    {
        /// <summary>
        /// One record per filed fare, with the fare's segment numbers (else its quote's), read
        /// from the filed fares as the TravMIS seed reads them; empty when there are none.
        /// </summary>
        public static JArray BuildSyncFares(BookingFile bf)
        {
            JArray records = new JArray();
            foreach (JObject fare in FiledFareReader.Read(bf).OfType<JObject>())
            {
                // A fare with no segment detail of its own covers its filed fare quote's segments.
                JArray segments = (JArray)fare["segment_numbers"];
                AirFiledFareQuote quote = segments.Count > 0 ? null : bf.FiledFares.FirstOrDefault(q => q != null && q.Number == (int)fare["fq_number"]);
                if (quote != null && quote.SegmentNumbers != null) segments = new JArray(quote.SegmentNumbers);
                records.Add(new JObject { ["segments"] = segments });
            }
            return records;
        }

        /// <summary>The earliest last-ticketing date among the quote's fares, or null.</summary>
        public static DateTime? EarliestTicketDate(AirfareQuote quote)
        {
            DateTime? earliest = null;
            if (quote == null || quote.Fares == null) return earliest;
            foreach (AirFiledFare fare in quote.Fares)
            {
                if (fare != null && fare.LastDateToTicket.HasValue
                    && (!earliest.HasValue || fare.LastDateToTicket.Value < earliest.Value))
                {
                    earliest = fare.LastDateToTicket.Value;
                }
            }
            return earliest;
        }
    }
}
