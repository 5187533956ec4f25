// Stand-in for Travelport TravelData (the host's booking model, not served): what to price,
// in Travelport.TravelData.Search.
using System.Collections.ObjectModel;

namespace Travelport.TravelData.Search
{
    /// <summary>
    /// What to price: segments, passengers and currency.
    /// </summary>
    public class AirfareSearchCriteria
    {
        public Collection<AirSegment> AirSegments { get; set; } = new Collection<AirSegment>();

        public Collection<Person> Passengers { get; set; } = new Collection<Person>();

        public bool ApplyExistingTicketingModifiers { get; set; }

        public Currency Currency { get; set; }
    }
}
