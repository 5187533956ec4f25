// Stand-in for Travelport TravelData (the host's booking model, not served): ticket information,
// in Travelport.TravelData.Air.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Travelport.TravelData.Air
{
    /// <summary>
    /// The tickets issued to a passenger.
    /// </summary>
    public class TicketInfo
    {
        public ReadOnlyCollection<TicketData> TicketData { get; set; } = new ReadOnlyCollection<TicketData>(new List<TicketData>());
    }

    /// <summary>
    /// One issued ticket.
    /// </summary>
    public class TicketData
    {
        public string AirlineCode { get; set; }

        public string TicketNumber { get; set; }

        public DateTime VendorIssueDate { get; set; }

        public string PlatingCarrier { get; set; }
    }
}
