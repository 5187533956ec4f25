// Stand-in for Travelport Smartpoint (the host program, not served): the PNR helper of
// Travelport.Smartpoint.Helpers.PNR.
using System.Collections.ObjectModel;
using Travelport.Smartpoint.Controls;
using Travelport.Smartpoint.Controls.ConnectionControl;
using Travelport.TravelData;
using Travelport.TravelData.Factory;

namespace Travelport.Smartpoint.Helpers.PNR
{
    /// <summary>
    /// Gives the booking file open in a terminal.
    /// </summary>
    public partial class PnrHelper
    {
        private PnrHelper()
        {
        }

        public static PnrHelper Instance { get; } = new PnrHelper();

        /// <summary>
        /// Reads the booking open on the connection again; null when the connection has no Galileo factory.
        /// </summary>
        public BookingFile RefreshCurrentBookingFile(bool refresh, TEControl teControl, Connection connection)
        {
            var factory = connection?.CommunicationFactory as GalileoFactory;
            if (factory == null)
            {
                return null;
            }
            return factory.RetrieveCurrentBookingFile(new Collection<int>());
        }
    }
}
