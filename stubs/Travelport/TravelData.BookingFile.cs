// Stand-in for Travelport TravelData (the host's booking model, not served): the booking file and
// its passengers, SSRs, remarks, seats, vendor locators and form of payment, in Travelport.TravelData.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Travelport.TravelData
{
    /// <summary>
    /// A booking (PNR) as the host reads it.
    /// </summary>
    public class BookingFile
    {
        public string RecordLocator { get; set; }

        public DateTime CreationDate { get; set; }

        public bool IsEmpty { get; set; }

        public bool TicketNumbersExists { get; set; }

        public bool BookingFileIsSplit { get; set; }

        public string OwningAgencyPcc { get; set; }

        public string OwningAgencyName { get; set; }

        public string CreatorSignOn { get; set; }

        public string CreatorDutyCode { get; set; }

        public string CreatingAgencyIata { get; set; }

        public string OriginalBookingLocation { get; set; }

        public string CurrentAgencySignOnIdentifier { get; set; }

        public string CurrentAgencyPcc { get; set; }

        public string IataNumber { get; set; }

        public bool HasBeenEndTransacted { get; set; }

        public FormOfPayment FormOfPayment { get; set; }

        public ReadOnlyCollection<Person> Passengers { get; set; } = new ReadOnlyCollection<Person>(new List<Person>());

        public ReadOnlyCollection<Segment> Segments { get; set; } = new ReadOnlyCollection<Segment>(new List<Segment>());

        public ReadOnlyCollection<AirSegment> AirSegments { get; set; } = new ReadOnlyCollection<AirSegment>(new List<AirSegment>());

        public ReadOnlyCollection<HotelSegment> HotelSegments { get; set; } = new ReadOnlyCollection<HotelSegment>(new List<HotelSegment>());

        public ReadOnlyCollection<CarRentalSegment> CarRentalSegments { get; set; } = new ReadOnlyCollection<CarRentalSegment>(new List<CarRentalSegment>());

        public ReadOnlyCollection<SeatAllocation> SeatAllocations { get; set; } = new ReadOnlyCollection<SeatAllocation>(new List<SeatAllocation>());

        public ReadOnlyCollection<BookingFileVendorLocator> VendorLocators { get; set; } = new ReadOnlyCollection<BookingFileVendorLocator>(new List<BookingFileVendorLocator>());

        public ReadOnlyCollection<BookingFileProgrammaticSsr> ProgrammaticSsrs { get; set; } = new ReadOnlyCollection<BookingFileProgrammaticSsr>(new List<BookingFileProgrammaticSsr>());

        public ReadOnlyCollection<BookingFileManualSsr> ManualSsrs { get; set; } = new ReadOnlyCollection<BookingFileManualSsr>(new List<BookingFileManualSsr>());

        public ReadOnlyCollection<BookingFileRemark> ItineraryRemarks { get; set; } = new ReadOnlyCollection<BookingFileRemark>(new List<BookingFileRemark>());

        public ReadOnlyCollection<BookingFileRemark> Remarks { get; set; } = new ReadOnlyCollection<BookingFileRemark>(new List<BookingFileRemark>());

        public ReadOnlyCollection<BookingFileEmailAddress> EmailAddresses { get; set; } = new ReadOnlyCollection<BookingFileEmailAddress>(new List<BookingFileEmailAddress>());

        public ReadOnlyCollection<AirFiledFareQuote> FiledFares { get; set; } = new ReadOnlyCollection<AirFiledFareQuote>(new List<AirFiledFareQuote>());

        /// <summary>
        /// The journey's destination: the last arrival of a one-way journey; for a journey that
        /// ends where it began (same airport or city), the turnaround point, where the stay between arriving and leaving
        /// again is the longest. Null without air segments.
        /// </summary>
        public IataLocation GetIataDestination()
        {
            List<AirSegment> air = AirSegments.OrderBy(s => s.StartDateTime).ToList();
            if (air.Count == 0) return null;
            IataLocation home = air[0].Origin;
            IataLocation last = air[air.Count - 1].Destination;
            bool backHome = home != null && last != null && (string.Equals(home.Code, last.Code, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(home.CityName) && string.Equals(home.CityName, last.CityName, StringComparison.OrdinalIgnoreCase)));
            if (air.Count == 1 || !backHome) return last;

            AirSegment turnaround = air[0];
            TimeSpan longest = air[1].StartDateTime - air[0].EndDateTime;
            for (int i = 1; i < air.Count - 1; i++)
            {
                TimeSpan stay = air[i + 1].StartDateTime - air[i].EndDateTime;
                if (stay > longest)
                {
                    turnaround = air[i];
                    longest = stay;
                }
            }
            return turnaround.Destination;
        }
    }

    /// <summary>
    /// A passenger (name item) of a booking.
    /// </summary>
    public class Person
    {
        public int PassengerNumber { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Prefix { get; set; }

        public PassengerType PassengerType { get; set; }

        public Collection<FrequentFlyer> FrequentFlyerCards { get; set; } = new Collection<FrequentFlyer>();
    }

    /// <summary>
    /// The type of a passenger.
    /// </summary>
    public enum PassengerType
    {
        Adult,
        Child,
        Infant,
        InfantWithoutSeat,
        Senior,
        Youth,
        Student,
        Military,
        Other
    }

    /// <summary>
    /// A frequent-flyer card of a passenger.
    /// </summary>
    public class FrequentFlyer
    {
        public Vendor Airline { get; set; }

        public string Number { get; set; }
    }

    /// <summary>
    /// The form of payment of a booking.
    /// </summary>
    public class FormOfPayment
    {
        public TypeOfPayment TypeOfPayment { get; set; }
    }

    /// <summary>
    /// The kind of a form of payment.
    /// </summary>
    public enum TypeOfPayment
    {
        Unknown,
        Cash,
        Check,
        CreditCard,
        Invoice,
        Miscellaneous
    }

    /// <summary>
    /// A seat given to a passenger on a segment.
    /// </summary>
    public class SeatAllocation
    {
        public Person Passenger { get; set; }

        public Segment Segment { get; set; }

        public int RowNumber { get; set; }

        public string SeatCode { get; set; }
    }

    /// <summary>
    /// A vendor's own record locator for the booking.
    /// </summary>
    public class BookingFileVendorLocator
    {
        public Vendor Vendor { get; set; }

        public string RecordLocator { get; set; }
    }

    /// <summary>
    /// An SSR the host keeps in structured form (TKNE, ABAG, ...).
    /// </summary>
    public class BookingFileProgrammaticSsr
    {
        public string Code { get; set; }

        public string StatusCode { get; set; }

        public string Text { get; set; }

        public string SSRQty { get; set; }

        public Segment Segment { get; set; }

        public ReadOnlyCollection<Person> Passengers { get; set; } = new ReadOnlyCollection<Person>(new List<Person>());
    }

    /// <summary>
    /// An SSR kept as free text (DOCS, ...).
    /// </summary>
    public class BookingFileManualSsr
    {
        public string Code { get; set; }

        public string StatusCode { get; set; }

        public string Text { get; set; }
    }

    /// <summary>
    /// A remark of a booking, optionally tied to a segment.
    /// </summary>
    public class BookingFileRemark
    {
        public string Text { get; set; }

        public int? SegmentNumber { get; set; }
    }

    /// <summary>
    /// An e-mail address of a booking.
    /// </summary>
    public class BookingFileEmailAddress
    {
        public bool IsToAddress { get; set; }

        public string Address { get; set; }
    }
}
