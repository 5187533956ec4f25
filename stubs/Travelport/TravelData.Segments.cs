// Stand-in for Travelport TravelData (the host's booking model, not served): the itinerary
// segments (air with its legs, hotel, car, other), in Travelport.TravelData.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Travelport.TravelData
{
    /// <summary>
    /// The kind of a segment.
    /// </summary>
    public enum SegmentType
    {
        Air,
        Hotel,
        CarRental,
        Rail,
        Tour,
        Other
    }

    /// <summary>
    /// One itinerary segment of a booking; the air, hotel, car and other segments derive from it.
    /// </summary>
    public class Segment
    {
        public int SegmentNumber { get; set; }

        public SegmentType SegmentType { get; set; }

        public DateTime StartDateTime { get; set; }

        public DateTime EndDateTime { get; set; }
    }

    /// <summary>
    /// A flight segment.
    /// </summary>
    public class AirSegment : Segment
    {
        public AirSegment()
        {
            SegmentType = SegmentType.Air;
        }

        public Vendor Carrier { get; set; }

        public Vendor OperatedBy { get; set; }

        public int FlightNumber { get; set; }

        public string BookingClass { get; set; }

        public string SegmentStatusCode { get; set; }

        public string OperatingFlightName { get; set; }

        public IataLocation Origin { get; set; }

        public IataLocation Destination { get; set; }

        public string OriginTerminal { get; set; }

        public string DestinationTerminal { get; set; }

        public TimeSpan Duration { get; set; }

        public AirEquipment EquipmentType { get; set; }

        public ReadOnlyCollection<AirSegmentLeg> Legs { get; set; } = new ReadOnlyCollection<AirSegmentLeg>(new List<AirSegmentLeg>());
    }

    /// <summary>
    /// One leg (take-off to landing) of a flight segment.
    /// </summary>
    public class AirSegmentLeg
    {
        public IataLocation Origin { get; set; }

        public IataLocation Destination { get; set; }

        public string OriginTerminal { get; set; }

        public string DestinationTerminal { get; set; }

        public TimeSpan FlightDuration { get; set; }

        public AirEquipment Equipment { get; set; }
    }

    /// <summary>
    /// A hotel segment.
    /// </summary>
    public class HotelSegment : Segment
    {
        public HotelSegment()
        {
            SegmentType = SegmentType.Hotel;
        }

        public string StatusCode { get; set; }

        public Vendor Vendor { get; set; }

        public string PropertyNumber { get; set; }

        public string PropertyName { get; set; }

        public IataLocation PropertyLocation { get; set; }

        public int NumberOfNights { get; set; }

        public int NumberOfRooms { get; set; }

        public int NumberOfPersons { get; set; }

        public string RateCode { get; set; }

        public string ServiceCode { get; set; }

        public decimal RateAmount { get; set; }

        public string RateAmountCurrency { get; set; }

        public string ConfirmationNumber { get; set; }
    }

    /// <summary>
    /// A car rental segment.
    /// </summary>
    public class CarRentalSegment : Segment
    {
        public CarRentalSegment()
        {
            SegmentType = SegmentType.CarRental;
        }

        public string SegmentStatus { get; set; }

        public Vendor Vendor { get; set; }

        public IataLocation Location { get; set; }

        public IataLocation DropLocation { get; set; }

        public string PickUpTime { get; set; }

        public string DropOffTime { get; set; }

        public int SegmentNumberOfCars { get; set; }

        public CarType CarType { get; set; }

        public string RateCode { get; set; }

        public string ConfirmationNumber { get; set; }
    }

    /// <summary>
    /// The car type of a rental; its text is the car code.
    /// </summary>
    public class CarType
    {
        public string Code { get; set; }

        public string Description { get; set; }

        public override string ToString()
        {
            return Code ?? string.Empty;
        }
    }

    /// <summary>
    /// Any other segment (tour, rail, miscellaneous, ...).
    /// </summary>
    public class OtherSegment : Segment
    {
        public OtherSegment()
        {
            SegmentType = SegmentType.Other;
        }

        public string SegmentSubtype { get; set; }

        public string SegmentStatusCode { get; set; }

        public string VendorCode { get; set; }

        public string Description { get; set; }

        public int NumberOfPersons { get; set; }

        public int NumberOfNights { get; set; }

        public IataLocation StartLocation { get; set; }

        public IataLocation EndLocation { get; set; }
    }
}
