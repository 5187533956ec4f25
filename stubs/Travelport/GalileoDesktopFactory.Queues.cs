// Stand-in for Travelport TravelData's Galileo desktop connection (the GDS, not served): queues and
// the LD booking-list placement.
using System.Collections.Generic;

namespace Travelport.TravelData.Factory
{
    public partial class GalileoDesktopFactory
    {
        /// <summary>The reply to a queue or LD entry, or null when the entry is not one.</summary>
        private List<string> AnswerQueues(string entry)
        {
            return null;
        }
    }
}
