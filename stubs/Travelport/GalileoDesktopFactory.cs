// Stand-in for Travelport TravelData's Galileo desktop connection (the GDS, not served): an in-memory
// host over the session JSON. This part holds the agency, the sign-on and its work areas, the
// bookings, the terminal's paging, and the dispatch of entries and XML requests to the other parts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;

namespace Travelport.TravelData.Factory
{
    public partial class GalileoDesktopFactory
    {
        private const string MoreMarker = ")>";
        private readonly Dictionary<string, string> openLocators = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> pending = new List<string>();
        private string activeArea;

        public GalileoDesktopFactory()
            : this(new JObject())
        {
        }

        public GalileoDesktopFactory(JObject session)
        {
            Data = session;
            JObject agency = session["Agency"] as JObject ?? new JObject();
            Pcc = (string)agency["Pcc"] ?? string.Empty;
            PageSize = session["PageSize"] != null ? (int)session["PageSize"] : 20;
            Bookings = new List<BookingFile>();
            foreach (JObject raw in (session["Bookings"] as JArray ?? new JArray()).OfType<JObject>())
            {
                Bookings.Add(ToBookingFile(raw));
            }

            JObject signOn = session["SignOn"] as JObject ?? new JObject();
            foreach (JToken area in signOn["Areas"] as JArray ?? new JArray { "A", "B", "C", "D", "E" })
            {
                openLocators[area.ToString()] = string.Empty;
            }
            activeArea = (string)signOn["ActiveArea"] ?? openLocators.Keys.First();
            openLocators[activeArea] = (string)session["OpenBooking"] ?? string.Empty;
        }

        /// <summary>The session JSON: the sections the other parts read.</summary>
        public JObject Data { get; }

        /// <summary>The bookings the host holds.</summary>
        public List<BookingFile> Bookings { get; }

        /// <summary>Lines a terminal page holds before it ends in the more indicator.</summary>
        public int PageSize { get; set; }

        /// <summary>Every terminal entry received, in order.</summary>
        public List<string> Entries { get; } = new List<string>();

        /// <summary>The work area the terminal is in.</summary>
        public string ActiveAreaName { get { return activeArea; } }

        /// <summary>The booking open in the current work area, or null.</summary>
        public BookingFile OpenBooking
        {
            get { return Find(openLocators[activeArea]); }
        }

        public BookingFile Find(string locator)
        {
            return string.IsNullOrEmpty(locator) ? null
                : Bookings.FirstOrDefault(b => string.Equals(b.RecordLocator, locator.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Opens a booking in the current work area (null or empty closes it).</summary>
        public void Open(string locator)
        {
            openLocators[activeArea] = locator ?? string.Empty;
        }

        public override SessionInformation GetSessionInformation()
        {
            List<SessionAreaInformation> areas = openLocators.Keys.Select(AreaInformation).ToList();
            return new SessionInformation
            {
                ActiveArea = areas.First(a => a.Name == activeArea),
                Areas = new ReadOnlyCollection<SessionAreaInformation>(areas),
                Processor = "1G"
            };
        }

        public override void ChangeWorkArea(string area)
        {
            if (area == null || !openLocators.ContainsKey(area)) throw new ArgumentException("NO SUCH WORK AREA - " + area);
            activeArea = area.ToUpperInvariant();
            pending.Clear();
        }

        public override AgencyInformation GetAgencyInformation()
        {
            JObject agency = Data["Agency"] as JObject ?? new JObject();
            return new AgencyInformation
            {
                Name = (string)agency["Name"],
                Address = (string)agency["Address"],
                City = (string)agency["City"],
                Identifier = (string)agency["Identifier"],
                AgencyAccountNumber = (string)agency["AccountNumber"],
                Country = new Country { Name = (string)agency["CountryName"], IsoCodeAlpha2 = (string)agency["Country"] }
            };
        }

        /// <summary>The open booking; an empty booking when none is open.</summary>
        public override BookingFile RetrieveCurrentBookingFile(Collection<int> filedFareNumbers)
        {
            return OpenBooking ?? new BookingFile { IsEmpty = true, RecordLocator = string.Empty };
        }

        public override BookingFile RetrieveBookingFile(string recordLocator)
        {
            BookingFile bf = Find(recordLocator);
            if (bf == null) throw new InvalidOperationException("INVALID RECORD LOCATOR - " + recordLocator);
            Open(bf.RecordLocator);
            return bf;
        }

        public override double GetCurrencyExchangeRate(Currency from, Currency to)
        {
            if (string.Equals(from.Code, to.Code, StringComparison.OrdinalIgnoreCase)) return 1d;
            foreach (JObject rate in (Data["ExchangeRates"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if (string.Equals((string)rate["From"], from.Code, StringComparison.OrdinalIgnoreCase)
                    && string.Equals((string)rate["To"], to.Code, StringComparison.OrdinalIgnoreCase)) return (double)rate["Rate"];
                if (string.Equals((string)rate["From"], to.Code, StringComparison.OrdinalIgnoreCase)
                    && string.Equals((string)rate["To"], from.Code, StringComparison.OrdinalIgnoreCase)) return 1d / (double)rate["Rate"];
            }
            return 0d;
        }

        /// <summary>
        /// Answers a terminal entry from the parts of the host; a reply longer than a page ends
        /// in the more indicator and MD shows the next page.
        /// </summary>
        public override ReadOnlyCollection<string> SendTerminalCommand(string entry)
        {
            Entries.Add(entry);
            string e = (entry ?? string.Empty).Trim();
            if (e.Equals("MD", StringComparison.OrdinalIgnoreCase))
            {
                return NextPage(pending.Count == 0 ? new List<string> { "NOTHING TO SCROLL" } : new List<string>(pending));
            }
            List<string> reply = AnswerBooking(e) ?? AnswerQueues(e) ?? AnswerReport(e) ?? AnswerSession(e) ?? new List<string> { "INVALID FORMAT" };
            return NextPage(reply);
        }

        /// <summary>Sends an entry and follows its pages with the scroll entry.</summary>
        public override ReadOnlyCollection<string> SendTerminalCommand(string entry, string scrollEntry, string endMarker, string moreMarker, string stopMarker, bool showInTerminal)
        {
            List<string> all = new List<string>();
            ReadOnlyCollection<string> page = SendTerminalCommand(entry);
            for (int i = 0; i < 50; i++)
            {
                bool more = page.Count > 0 && page[page.Count - 1].Trim() == moreMarker;
                all.AddRange(more ? page.Take(page.Count - 1) : page);
                if (!more) break;
                page = SendTerminalCommand(scrollEntry);
            }
            return new ReadOnlyCollection<string>(all);
        }

        /// <summary>Answers a native XML request by its root element's name; null when unknown.</summary>
        public override IXPathNavigable SendNativeXmlRequest(XmlDocument request)
        {
            return AnswerTicketXml(request) ?? AnswerSessionXml(request);
        }

        private ReadOnlyCollection<string> NextPage(List<string> lines)
        {
            pending.Clear();
            if (lines.Count <= PageSize) return new ReadOnlyCollection<string>(lines);
            List<string> page = lines.Take(PageSize).ToList();
            page.Add(MoreMarker);
            pending.AddRange(lines.Skip(PageSize));
            return new ReadOnlyCollection<string>(page);
        }

        private SessionAreaInformation AreaInformation(string name)
        {
            JObject signOn = Data["SignOn"] as JObject ?? new JObject();
            BookingFile open = Find(openLocators[name]);
            return new SessionAreaInformation
            {
                Name = name,
                AgentPcc = Pcc,
                AgentInitials = (string)signOn["Initials"],
                SignOnIdentifier = (string)signOn["AgentId"],
                SignOnCity = (string)signOn["City"],
                CurrentPnrHaveData = open != null,
                AreaActive = name == activeArea,
                PnrFirstPassengerName = open != null && open.Passengers.Count > 0 ? open.Passengers[0].LastName + "/" + open.Passengers[0].FirstName : string.Empty
            };
        }

        /// <summary>
        /// A booking from its JSON (the TravelData property names), with its segments gathered
        /// and the passengers and segments that other parts name joined to the booking's own.
        /// </summary>
        private static BookingFile ToBookingFile(JObject raw)
        {
            BookingFile bf = raw.ToObject<BookingFile>();
            List<Segment> all = new List<Segment>();
            all.AddRange(bf.AirSegments);
            all.AddRange(bf.HotelSegments);
            all.AddRange(bf.CarRentalSegments);
            foreach (JObject other in (raw["OtherSegments"] as JArray ?? new JArray()).OfType<JObject>())
            {
                all.Add(other.ToObject<OtherSegment>());
            }
            bf.Segments = new ReadOnlyCollection<Segment>(all.OrderBy(s => s.SegmentNumber).ToList());
            bf.TicketNumbersExists = bf.TicketNumbersExists || (raw["Tickets"] as JArray ?? new JArray()).Count > 0;

            Func<Person, Person> person = p => p == null ? null : bf.Passengers.FirstOrDefault(x => x.PassengerNumber == p.PassengerNumber) ?? p;
            Func<Segment, Segment> segment = s => s == null ? null : all.FirstOrDefault(x => x.SegmentNumber == s.SegmentNumber) ?? s;
            foreach (SeatAllocation seat in bf.SeatAllocations)
            {
                seat.Passenger = person(seat.Passenger);
                seat.Segment = segment(seat.Segment);
            }
            foreach (BookingFileProgrammaticSsr ssr in bf.ProgrammaticSsrs)
            {
                ssr.Segment = segment(ssr.Segment);
                ssr.Passengers = new ReadOnlyCollection<Person>(ssr.Passengers.Select(person).ToList());
            }
            foreach (AirFiledFareQuote quote in bf.FiledFares)
            {
                foreach (AirFiledFare fare in quote.Fares)
                {
                    fare.Passengers = new ReadOnlyCollection<Person>(fare.Passengers.Select(person).ToList());
                }
                foreach (AirFiledFarePassenger p in quote.AdditionalPassengerInformation)
                {
                    p.Passenger = person(p.Passenger);
                }
            }
            return bf;
        }
    }
}
