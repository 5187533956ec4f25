using System;
using System.Collections.ObjectModel;
using Lorrefen.TravMis.Common;
using Newtonsoft.Json.Linq;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Lorrefen.Frontdesk.Sales
{
    /// <summary>
    /// Reads fares from the Galileo host: the booking's filed fares as the per-quote fare
    /// records of the pnr-sync payload, and the ticket-by date of a host quote.
    /// </summary>
    internal static class GalileoFareService
    {
        /// <summary>
        /// One record per filed fare, with its quote number and its segment numbers. The
        /// filed fares are re-read with their detail; empty when there are none.
        /// </summary>
        public static JArray BuildSyncFares(BookingFile bf)
        {
            JArray records = new JArray();
            try
            {
                if (bf == null || bf.FiledFares == null || bf.FiledFares.Count == 0) return records;

                GalileoDesktopFactory factory = Helper.GetDesktopFactory();
                if (factory == null) return records;

                Collection<int> numbers = new Collection<int>();
                foreach (AirFiledFareQuote q in bf.FiledFares) numbers.Add(q.Number);

                BookingFile full = factory.RetrieveCurrentBookingFile(numbers);
                if (full == null || full.FiledFares == null) return records;

                foreach (AirFiledFareQuote q in full.FiledFares)
                {
                    if (q.Fares == null) continue;
                    foreach (AirFiledFare fare in q.Fares)
                    {
                        JArray segments = new JArray();
                        if (fare.SegmentInformation != null)
                        {
                            foreach (AirFiledFareSegment s in fare.SegmentInformation)
                            {
                                if (s != null && s.SegmentNumber > 0) segments.Add(s.SegmentNumber);
                            }
                        }
                        if (segments.Count == 0 && q.SegmentNumbers != null)
                        {
                            foreach (int n in q.SegmentNumbers) segments.Add(n);
                        }

                        JObject record = new JObject();
                        record["fq_number"] = q.Number;
                        record["segments"] = segments;
                        records.Add(record);
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("GalileoFareService.BuildSyncFares", ex);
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
