// Stand-in for Travelport Smartpoint (the host program, not served): the GDS connection of a terminal,
// in Travelport.Smartpoint.Controls.ConnectionControl.
using Travelport.TravelData.Factory;

namespace Travelport.Smartpoint.Controls.ConnectionControl
{
    /// <summary>
    /// A terminal's connection to the GDS; it hands out the communication factory.
    /// </summary>
    public class Connection
    {
        public Connection()
        {
        }

        public Connection(CommunicationFactory communicationFactory)
        {
            CommunicationFactory = communicationFactory;
        }

        /// <summary>The factory that talks to the GDS, or null when not signed in.</summary>
        public CommunicationFactory CommunicationFactory { get; set; }
    }
}
