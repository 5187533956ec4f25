// Stand-in for Travelport TravelData (the host's booking model, not served): queue counts and the
// bookings listed on a queue, in Travelport.TravelData.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Travelport.TravelData
{
    /// <summary>
    /// The answer to a queue count: the queues, or an error.
    /// </summary>
    public class QueueListResponse
    {
        public ReadOnlyCollection<QueueItem> Items { get; set; } = new ReadOnlyCollection<QueueItem>(new List<QueueItem>());

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// One queue of an office, with its counts.
    /// </summary>
    public class QueueItem
    {
        public string Pcc { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        public string CategoryCode { get; set; }

        public int TotalPnrCount { get; set; }

        public int QueuePnrCount { get; set; }

        public ReadOnlyCollection<QueueCategory> Categories { get; set; } = new ReadOnlyCollection<QueueCategory>(new List<QueueCategory>());
    }

    /// <summary>
    /// A category of a queue, with its counts.
    /// </summary>
    public class QueueCategory
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public int PnrCount { get; set; }

        public int TotalPnrCount { get; set; }

        public ReadOnlyCollection<QueueDateRange> DateRanges { get; set; } = new ReadOnlyCollection<QueueDateRange>(new List<QueueDateRange>());
    }

    /// <summary>
    /// A date range of a queue category, with its count.
    /// </summary>
    public class QueueDateRange
    {
        public string Name { get; set; }

        public string Number { get; set; }

        public int PnrCount { get; set; }
    }

    /// <summary>
    /// One booking listed on a queue.
    /// </summary>
    public class QueueBookingFile
    {
        public string RecordLocator { get; set; }

        public string TravelerName { get; set; }

        public DateTime? TravelDate { get; set; }

        public string ErrorMessage { get; set; }
    }
}
