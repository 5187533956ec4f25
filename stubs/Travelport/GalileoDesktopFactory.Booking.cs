// Stand-in for Travelport TravelData's Galileo desktop connection (the GDS, not served): the open
// booking's displays and changes (service, timetable and flown-miles displays, DI lines) and its
// ticket data.
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace Travelport.TravelData.Factory
{
    public partial class GalileoDesktopFactory
    {
        /// <summary>The reply to a booking entry, or null when the entry is not one.</summary>
        private List<string> AnswerBooking(string entry)
        {
            return null;
        }

        /// <summary>The reply to a ticket XML request, or null when the request is not one.</summary>
        private IXPathNavigable AnswerTicketXml(XmlDocument request)
        {
            return null;
        }
    }
}
