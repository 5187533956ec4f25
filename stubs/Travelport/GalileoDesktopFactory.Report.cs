// Stand-in for Travelport TravelData's Galileo desktop connection (the GDS, not served): the HMPR
// agency sales report.
using System.Collections.Generic;

namespace Travelport.TravelData.Factory
{
    public partial class GalileoDesktopFactory
    {
        /// <summary>The reply to an HMPR entry, or null when the entry is not one.</summary>
        private List<string> AnswerReport(string entry)
        {
            return null;
        }
    }
}
