// Stand-in for Travelport TravelData's Galileo desktop connection (the GDS, not served): the session
// XML transactions (SessionWorkAreaInfo_1_0 from the work areas), sessions of their own, and the
// history display of the open booking (*HTE, from the booking's raw "History" lines).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;

namespace Travelport.TravelData.Factory
{
    public partial class GalileoDesktopFactory
    {
        /// <summary>Opens a session of its own; a new token each time.</summary>
        public override string BeginSession()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        /// <summary>The reply to a session XML request, or null when the request is not one.</summary>
        private IXPathNavigable AnswerSessionXml(XmlDocument request)
        {
            XmlElement root = request?.DocumentElement;
            if (root == null || root.LocalName != "SessionWorkAreaInfo_1_0") return null;
            if (root.GetElementsByTagName("AreaInfoReq").Count == 0) return null;

            JObject signOn = Data["SignOn"] as JObject ?? new JObject();
            XmlDocument reply = new XmlDocument();
            XmlElement top = reply.CreateElement("SessionWorkAreaInfo_1_0");
            reply.AppendChild(top);
            foreach (SessionAreaInformation area in GetSessionInformation().Areas)
            {
                XmlElement info = reply.CreateElement("AAAAreaInfo");
                top.AppendChild(info);
                Func<string, string, XmlElement> leaf = (name, text) =>
                {
                    XmlElement el = reply.CreateElement(name);
                    el.InnerText = text ?? string.Empty;
                    info.AppendChild(el);
                    return el;
                };
                leaf("AAAArea", area.Name);
                leaf("AgntID", area.SignOnIdentifier);
                leaf("AgntInitials", area.AgentInitials);
                leaf("AgncyPCC", area.AgentPcc);
                leaf("SONCity", area.SignOnCity);
                leaf("AAACity", (string)signOn["City"]);
                leaf("PNRName", area.PnrFirstPassengerName);
            }
            return reply;
        }

        /// <summary>The reply to a session display (*HTE), or null when the entry is not one.</summary>
        private List<string> AnswerSession(string entry)
        {
            if (!entry.Equals("*HTE", StringComparison.OrdinalIgnoreCase)) return null;
            BookingFile open = OpenBooking;
            if (open == null) return new List<string> { "NO BOOKING FILE OPEN" };

            JObject raw = (Data["Bookings"] as JArray ?? new JArray()).OfType<JObject>()
                .First(b => string.Equals((string)b["RecordLocator"], open.RecordLocator, StringComparison.OrdinalIgnoreCase));
            List<string> history = (raw["History"] as JArray ?? new JArray()).Select(h => h.ToString()).ToList();
            if (history.Count == 0) return new List<string> { "NO HISTORY FOR " + open.RecordLocator };
            history.Insert(0, "HISTORY " + open.RecordLocator);
            return history;
        }
    }
}
