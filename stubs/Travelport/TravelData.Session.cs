// Stand-in for Travelport TravelData (the host's booking model, not served): the signed-on session
// and its work areas, in Travelport.TravelData.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Travelport.TravelData
{
    /// <summary>
    /// The host session: its work areas and the active one.
    /// </summary>
    public class SessionInformation
    {
        public SessionAreaInformation ActiveArea { get; set; }

        public ReadOnlyCollection<SessionAreaInformation> Areas { get; set; } = new ReadOnlyCollection<SessionAreaInformation>(new List<SessionAreaInformation>());

        public bool IsSixthWorkAreaVisible { get; set; }

        public string Processor { get; set; }
    }

    /// <summary>
    /// One work area (A to F) of the session.
    /// </summary>
    public class SessionAreaInformation
    {
        public string Name { get; set; }

        public string AgentPcc { get; set; }

        public string AgentInitials { get; set; }

        public string SignOnIdentifier { get; set; }

        public string SignOnCity { get; set; }

        public bool CurrentPnrHaveData { get; set; }

        public bool AreaSuspended { get; set; }

        public bool AreaActive { get; set; }

        public string PnrFirstPassengerName { get; set; }
    }
}
