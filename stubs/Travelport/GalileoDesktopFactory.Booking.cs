// Stand-in for Travelport TravelData's Galileo desktop connection (the GDS, not served): the open
// booking's displays and changes. *SVC<n>, TTB<n> and FLS<n> show an air segment's legs (meal,
// other services, CO2, terminals, times, miles) from the booking's JSON; *DI lists its DI remarks,
// DI.<n>@ removes one and DI.FT-<text> adds one; GetValidTicketInfoMods gives a passenger's tickets;
// SetSegmentDetails applies a segment's terminal history.
// Ticket XML (TicketInfoDisplay_*, ETicketRetrieval_*) is not answered: the plugin sends it only
// when a Galileo DFL file is installed on disk, which is never the case here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using Travelport.TravelData.Air;

namespace Travelport.TravelData.Factory
{
    public partial class GalileoDesktopFactory
    {
        private const string NoBookingOpen = "NO BOOKING FILE OPEN";
        private static readonly Regex SegmentDisplayRx = new Regex(@"^(?<kind>\*SVC|TTB|FLS)(?<seg>\d{1,3})$", RegexOptions.IgnoreCase);
        private static readonly Regex DiRemoveRx = new Regex(@"^DI\.(?<n>\d{1,3})@$", RegexOptions.IgnoreCase);
        private static readonly Regex DiFreeTextRx = new Regex(@"^DI\.FT-(?<text>.*\S.*)$", RegexOptions.IgnoreCase);

        // The DI remarks of each booking, as "FT-<text>", once the booking has been displayed or changed.
        private readonly Dictionary<string, List<string>> diRemarks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The reply to a booking entry, or null when the entry is not one.</summary>
        private List<string> AnswerBooking(string entry)
        {
            Match display = SegmentDisplayRx.Match(entry);
            bool di = entry.Equals("*DI", StringComparison.OrdinalIgnoreCase) || entry.StartsWith("DI.", StringComparison.OrdinalIgnoreCase);
            if (!display.Success && !di) return null;

            BookingFile open = OpenBooking;
            if (open == null) return new List<string> { NoBookingOpen };
            if (di) return AnswerDi(open, entry);

            int number = int.Parse(display.Groups["seg"].Value, CultureInfo.InvariantCulture);
            AirSegment air = open.AirSegments.FirstOrDefault(s => s.SegmentNumber == number);
            if (air == null) return new List<string> { "INVALID SEGMENT NUMBER" };

            List<HostLeg> legs = HostLegs(open, air);
            switch (display.Groups["kind"].Value.ToUpperInvariant())
            {
                case "*SVC": return ServiceDisplay(air, legs);
                case "TTB": return TimetableDisplay(legs);
                default: return FlownMilesDisplay(air, legs);
            }
        }

        /// <summary>The reply to a ticket XML request, or null when the request is not one.</summary>
        private IXPathNavigable AnswerTicketXml(XmlDocument request)
        {
            return null;
        }

        /// <summary>The electronic tickets issued to a passenger of the open booking (its raw "Tickets").</summary>
        public override TicketInfo GetValidTicketInfoMods(Person passenger, string ticketType)
        {
            BookingFile open = OpenBooking;
            if (open == null) throw new InvalidOperationException(NoBookingOpen);

            List<TicketData> issued = new List<TicketData>();
            foreach (JObject t in (BookingRaw(open)["Tickets"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if ((int?)t["PassengerNumber"] != passenger.PassengerNumber) continue;
                string digits = new string(((string)t["TicketNumber"] ?? string.Empty).Where(char.IsDigit).ToArray());
                if (digits.Length < 4) continue;
                issued.Add(new TicketData
                {
                    AirlineCode = digits.Substring(0, 3),
                    TicketNumber = digits.Substring(3),
                    VendorIssueDate = (DateTime?)t["IssueDate"] ?? DateTime.MinValue,
                    PlatingCarrier = (string)t["PlatingCarrier"]
                });
            }
            return new TicketInfo { TicketData = new ReadOnlyCollection<TicketData>(issued) };
        }

        /// <summary>
        /// Applies the host's terminal history to an air segment of the open booking: the terminals
        /// named by the segment's "TerminalHistory" ("Origin", "Destination") in its JSON.
        /// </summary>
        public override void SetSegmentDetails(AirSegment segment)
        {
            BookingFile open = OpenBooking;
            if (open == null) return;
            JObject history = RawSegment(open, segment)?["TerminalHistory"] as JObject;
            if (history == null) return;
            segment.OriginTerminal = (string)history["Origin"];
            segment.DestinationTerminal = (string)history["Destination"];
        }

        /// <summary>
        /// *DI lists the remarks numbered from 1; otherwise the entry's "+"-joined items are applied
        /// in turn (DI.n@ removes line n and the later lines move up, DI.FT-text adds a line at the
        /// end) until one is not a valid item, which is refused with the items after it.
        /// </summary>
        private List<string> AnswerDi(BookingFile open, string entry)
        {
            List<string> lines = DiOf(open);
            if (entry.Equals("*DI", StringComparison.OrdinalIgnoreCase))
            {
                if (lines.Count == 0) return new List<string> { "NO DI DATA EXISTS" };
                return lines.Select((text, i) => string.Format(CultureInfo.InvariantCulture, "{0,3}. {1}", i + 1, text)).ToList();
            }

            string[] items = entry.Split('+');
            for (int i = 0; i < items.Length; i++)
            {
                string item = items[i].Trim();
                Match remove = DiRemoveRx.Match(item);
                Match add = DiFreeTextRx.Match(item);
                if (remove.Success)
                {
                    int n = int.Parse(remove.Groups["n"].Value, CultureInfo.InvariantCulture);
                    if (n < 1 || n > lines.Count) return new List<string> { "INVALID LINE NUMBER - ITEM " + (i + 1) };
                    lines.RemoveAt(n - 1);
                }
                else if (add.Success)
                {
                    lines.Add("FT-" + add.Groups["text"].Value.Trim().ToUpperInvariant());
                }
                else
                {
                    return new List<string> { "INVALID FORMAT - ITEM " + (i + 1) };
                }
            }
            return new List<string> { "*" };
        }

        private List<string> DiOf(BookingFile open)
        {
            List<string> lines;
            if (!diRemarks.TryGetValue(open.RecordLocator, out lines))
            {
                lines = (BookingRaw(open)["DiLines"] as JArray ?? new JArray()).Select(l => l.ToString()).ToList();
                diRemarks[open.RecordLocator] = lines;
            }
            return lines;
        }

        /// <summary>
        /// *SVC: the first leg on the segment's line (number, carrier, flight, class, city pair,
        /// equipment, meal, elapsed time), later legs on lines of their own; under each leg its
        /// other services (41 columns a line) and its CO2 per passenger in economy and premium.
        /// </summary>
        private static List<string> ServiceDisplay(AirSegment air, List<HostLeg> legs)
        {
            List<string> lines = new List<string>();
            for (int i = 0; i < legs.Count; i++)
            {
                HostLeg leg = legs[i];
                string meal = Fit((string)leg.Raw["Meal"], 31);
                string elapsed = string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", (int)leg.Flying.TotalHours, leg.Flying.Minutes).PadLeft(5);
                string start = i == 0
                    ? string.Format(CultureInfo.InvariantCulture, "{0,2} {1} {2,4}  {3} ", air.SegmentNumber, Fit(air.Carrier?.Code, 2), air.FlightNumber, Fit(air.BookingClass, 1))
                    : new string(' ', 14);
                lines.Add(start + leg.CityPair + "  " + Fit(leg.Equipment, 3) + "  " + meal + elapsed);

                foreach (JToken service in leg.Raw["Services"] as JArray ?? new JArray())
                {
                    string text = service.ToString().Trim();
                    for (int at = 0; at < text.Length; at += 41)
                    {
                        lines.Add(new string(' ', 22) + Fit(text.Substring(at), 41));
                    }
                }

                if (leg.Raw["Co2Economy"] != null)
                {
                    lines.Add("    CO2 " + leg.CityPair + " ECONOMY " + Kg(leg.Raw["Co2Economy"]) + " KG PREMIUM " + Kg(leg.Raw["Co2Premium"]) + " KG     ");
                }
            }
            return lines;
        }

        /// <summary>
        /// TTB: a line per leg with its departure and arrival (airport, local time, terminal),
        /// domestic or international (the two airports' countries), flying time and the time on
        /// the ground after it before the next leg leaves.
        /// </summary>
        private static List<string> TimetableDisplay(List<HostLeg> legs)
        {
            List<string> lines = new List<string>();
            for (int i = 0; i < legs.Count; i++)
            {
                HostLeg leg = legs[i];
                TimeSpan ground = i + 1 < legs.Count ? legs[i + 1].Departure - leg.Arrival : TimeSpan.Zero;
                string scope = string.IsNullOrEmpty(leg.From.CountryCode) || string.IsNullOrEmpty(leg.To.CountryCode) ? ""
                    : string.Equals(leg.From.CountryCode, leg.To.CountryCode, StringComparison.OrdinalIgnoreCase) ? "D" : "I";
                lines.Add((" " + Fit(leg.From.Code, 3) + " " + leg.Departure.ToString("HHmm", CultureInfo.InvariantCulture)
                    + Fit(leg.FromTerminal, 5) + Fit(scope, 4) + "  " + Fit(leg.To.Code, 3) + " " + leg.Arrival.ToString("HHmm", CultureInfo.InvariantCulture)
                    + "  " + Fit(leg.ToTerminal, 3) + new string(' ', 6) + HoursMinutes(leg.Flying) + " " + HoursMinutes(ground)).PadRight(63));
            }
            return lines;
        }

        /// <summary>FLS: a line per leg with its city pair, flown miles and carrier.</summary>
        private static List<string> FlownMilesDisplay(AirSegment air, List<HostLeg> legs)
        {
            return legs.Where(l => l.Raw["Miles"] != null)
                .Select(l => l.CityPair + " " + ((int)l.Raw["Miles"]).ToString(CultureInfo.InvariantCulture).PadLeft(7) + " " + Fit(air.Carrier?.Code, 2) + new string(' ', 46))
                .ToList();
        }

        /// <summary>
        /// The legs of an air segment: its TravelData legs with the matching raw leg objects, or the
        /// segment itself as its one leg. Inner stops take their local times from the raw leg's
        /// "Departure" and "Arrival".
        /// </summary>
        private List<HostLeg> HostLegs(BookingFile open, AirSegment air)
        {
            JObject rawSegment = RawSegment(open, air) ?? new JObject();
            List<JObject> rawLegs = (rawSegment["Legs"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            List<HostLeg> legs = new List<HostLeg>();
            if (air.Legs.Count == 0)
            {
                legs.Add(new HostLeg(air.Origin, air.Destination, air.OriginTerminal, air.DestinationTerminal, air.EquipmentType, air.Duration, rawSegment)
                {
                    Departure = air.StartDateTime,
                    Arrival = air.EndDateTime
                });
                return legs;
            }

            for (int i = 0; i < air.Legs.Count; i++)
            {
                AirSegmentLeg l = air.Legs[i];
                HostLeg leg = new HostLeg(l.Origin, l.Destination, l.OriginTerminal, l.DestinationTerminal, l.Equipment ?? air.EquipmentType, l.FlightDuration,
                    i < rawLegs.Count ? rawLegs[i] : new JObject());
                leg.Departure = i == 0 ? air.StartDateTime : (DateTime?)leg.Raw["Departure"] ?? legs[i - 1].Arrival;
                leg.Arrival = i == air.Legs.Count - 1 ? air.EndDateTime : (DateTime?)leg.Raw["Arrival"] ?? leg.Departure + leg.Flying;
                legs.Add(leg);
            }
            return legs;
        }

        /// <summary>The air segment's own JSON object in the booking's, or null.</summary>
        private JObject RawSegment(BookingFile open, AirSegment air)
        {
            return (BookingRaw(open)["AirSegments"] as JArray ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(s => (int?)s["SegmentNumber"] == air.SegmentNumber);
        }

        /// <summary>The booking's own JSON object in the session.</summary>
        private JObject BookingRaw(BookingFile booking)
        {
            return (Data["Bookings"] as JArray ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(b => string.Equals((string)b["RecordLocator"], booking.RecordLocator, StringComparison.OrdinalIgnoreCase)) ?? new JObject();
        }

        /// <summary>Text cut or padded to a column's width, upper case.</summary>
        private static string Fit(string text, int width)
        {
            text = (text ?? string.Empty).Trim().ToUpperInvariant();
            return text.Length >= width ? text.Substring(0, width) : text.PadRight(width);
        }

        private static string Kg(JToken amount)
        {
            return ((decimal?)amount ?? 0m).ToString("0.00", CultureInfo.InvariantCulture).PadLeft(10);
        }

        private static string HoursMinutes(TimeSpan span)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", (int)span.TotalHours, span.Minutes);
        }

        /// <summary>One leg of a flight as the segment displays show it.</summary>
        private sealed class HostLeg
        {
            public HostLeg(IataLocation from, IataLocation to, string fromTerminal, string toTerminal, AirEquipment equipment, TimeSpan flying, JObject raw)
            {
                From = from ?? new IataLocation();
                To = to ?? new IataLocation();
                FromTerminal = fromTerminal;
                ToTerminal = toTerminal;
                Equipment = equipment?.Code;
                Flying = flying;
                Raw = raw;
            }

            public IataLocation From;
            public IataLocation To;
            public string FromTerminal;
            public string ToTerminal;
            public string Equipment;
            public TimeSpan Flying;
            public DateTime Departure;
            public DateTime Arrival;
            public JObject Raw;

            public string CityPair
            {
                get { return Fit(From.Code, 3) + Fit(To.Code, 3); }
            }
        }
    }
}
