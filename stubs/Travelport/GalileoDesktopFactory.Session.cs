// Stand-in for Travelport TravelData's Galileo desktop connection (the GDS, not served): the session
// XML transactions.
using System.Xml;
using System.Xml.XPath;

namespace Travelport.TravelData.Factory
{
    public partial class GalileoDesktopFactory
    {
        /// <summary>The reply to a session XML request, or null when the request is not one.</summary>
        private IXPathNavigable AnswerSessionXml(XmlDocument request)
        {
            return null;
        }
    }
}
