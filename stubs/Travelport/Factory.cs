// Stand-in for Travelport TravelData (the host's GDS connection, not served): the communication
// factories of Travelport.TravelData.Factory. Every call is virtual and answers "not implemented"
// here; GalileoDesktopFactory is partial so that the in-memory GDS can override them in another file.
using System;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.XPath;
using Travelport.TravelData.Air;
using Travelport.TravelData.Search;

namespace Travelport.TravelData.Factory
{
    /// <summary>
    /// A connection's way to the GDS: terminal entries, XML requests, session and queues.
    /// </summary>
    public abstract class CommunicationFactory
    {
        /// <summary>The office (PCC) the session is signed on to.</summary>
        public virtual string Pcc { get; set; }

        public virtual SessionInformation GetSessionInformation()
        {
            throw NotServed(nameof(GetSessionInformation));
        }

        /// <summary>Sends a terminal entry; the reply's lines.</summary>
        public virtual ReadOnlyCollection<string> SendTerminalCommand(string entry)
        {
            throw NotServed(nameof(SendTerminalCommand));
        }

        /// <summary>
        /// Sends a terminal entry and follows its pages with <paramref name="scrollEntry"/> while a page
        /// ends in <paramref name="moreMarker"/>; the lines of all pages.
        /// </summary>
        public virtual ReadOnlyCollection<string> SendTerminalCommand(string entry, string scrollEntry, string endMarker, string moreMarker, string stopMarker, bool showInTerminal)
        {
            throw NotServed(nameof(SendTerminalCommand));
        }

        /// <summary>Sends a native (structured) XML request; null when there is no reply.</summary>
        public virtual IXPathNavigable SendNativeXmlRequest(XmlDocument request)
        {
            throw NotServed(nameof(SendNativeXmlRequest));
        }

        public virtual IXPathNavigable SendNativeXmlRequestOnSession(XmlDocument request, string sessionToken)
        {
            throw NotServed(nameof(SendNativeXmlRequestOnSession));
        }

        public virtual IXPathNavigable SendSessionedXmlRequest(XmlDocument request, string sessionToken)
        {
            throw NotServed(nameof(SendSessionedXmlRequest));
        }

        /// <summary>Opens a session of its own; its token.</summary>
        public virtual string BeginSession()
        {
            throw NotServed(nameof(BeginSession));
        }

        /// <summary>Moves to another work area (A to F).</summary>
        public virtual void ChangeWorkArea(string area)
        {
            throw NotServed(nameof(ChangeWorkArea));
        }

        /// <summary>The queues of the signed-on office, with their counts.</summary>
        public virtual QueueListResponse ListQueues()
        {
            throw NotServed(nameof(ListQueues));
        }

        /// <summary>The queues of an office, with their counts.</summary>
        public virtual QueueListResponse ListQueues(string pcc)
        {
            throw NotServed(nameof(ListQueues));
        }

        /// <summary>
        /// One page of the bookings on a queue: the first page when <paramref name="next"/> is false,
        /// the following one when it is true; <paramref name="moreBookingFiles"/> says whether more remain.
        /// </summary>
        public virtual ReadOnlyCollection<QueueBookingFile> ListBookingFilesOnQueue(int queueNumber, out bool moreBookingFiles, bool next)
        {
            throw NotServed(nameof(ListBookingFilesOnQueue));
        }

        /// <summary>The exception a call that this stand-in does not serve throws.</summary>
        protected NotImplementedException NotServed(string member)
        {
            return new NotImplementedException(GetType().Name + "." + member + " is not served by this stand-in.");
        }
    }

    /// <summary>
    /// The Galileo (Travelport 1G) factory: bookings, tickets, pricing, agency and queue handling.
    /// </summary>
    public class GalileoFactory : CommunicationFactory
    {
        /// <summary>Prices an itinerary; null when the host priced nothing.</summary>
        public virtual AirfareQuote GetFareQuoteBasedOnItinerary(AirfareSearchCriteria criteria, Collection<AirSegment> segments, ClassOfService classOfService)
        {
            throw NotServed(nameof(GetFareQuoteBasedOnItinerary));
        }

        public virtual AgencyInformation GetAgencyInformation()
        {
            throw NotServed(nameof(GetAgencyInformation));
        }

        /// <summary>The booking open in the current work area, with the filed fares asked for.</summary>
        public virtual BookingFile RetrieveCurrentBookingFile(Collection<int> filedFareNumbers)
        {
            throw NotServed(nameof(RetrieveCurrentBookingFile));
        }

        /// <summary>Opens a booking by its record locator.</summary>
        public virtual BookingFile RetrieveBookingFile(string recordLocator)
        {
            throw NotServed(nameof(RetrieveBookingFile));
        }

        /// <summary>The tickets of a passenger of the current booking.</summary>
        public virtual TicketInfo GetValidTicketInfoMods(Person passenger, string ticketType)
        {
            throw NotServed(nameof(GetValidTicketInfoMods));
        }

        /// <summary>Fills in a flight's legs and terminals; here it leaves the segment as it is.</summary>
        public virtual void SetSegmentDetails(AirSegment segment)
        {
        }

        public virtual double GetCurrencyExchangeRate(Currency from, Currency to)
        {
            throw NotServed(nameof(GetCurrencyExchangeRate));
        }

        /// <summary>Signs in to a queue; the first booking on it (empty locator when the queue is empty).</summary>
        public virtual BookingFile QueueSignIn(int queueNumber)
        {
            throw NotServed(nameof(QueueSignIn));
        }

        /// <summary>Removes the current booking from the queue; the next one (empty when drained).</summary>
        public virtual BookingFile QueueRemoveCurrentBookingFile()
        {
            throw NotServed(nameof(QueueRemoveCurrentBookingFile));
        }

        /// <summary>Leaves the current booking on the queue; the next one (empty when drained).</summary>
        public virtual BookingFile QueueIgnoreAndNextBookingFile()
        {
            throw NotServed(nameof(QueueIgnoreAndNextBookingFile));
        }

        public virtual void QueueSignOut()
        {
            throw NotServed(nameof(QueueSignOut));
        }
    }

    /// <summary>
    /// The Galileo factory of a Smartpoint desktop terminal: what a signed-on connection hands out.
    /// </summary>
    public partial class GalileoDesktopFactory : GalileoFactory
    {
    }
}
