// Stand-in for Travelport TravelData (the host's booking model, not served): filed fares, taxes and
// fare quotes, in Travelport.TravelData.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Travelport.TravelData
{
    /// <summary>
    /// A filed fare quote (ATFQ) of a booking.
    /// </summary>
    public class AirFiledFareQuote
    {
        public int Number { get; set; }

        public string EndorsementLine1 { get; set; }

        public ReadOnlyCollection<AirFiledFare> Fares { get; set; } = new ReadOnlyCollection<AirFiledFare>(new List<AirFiledFare>());

        public ReadOnlyCollection<AirFiledFarePassenger> AdditionalPassengerInformation { get; set; } = new ReadOnlyCollection<AirFiledFarePassenger>(new List<AirFiledFarePassenger>());

        public ReadOnlyCollection<int> SegmentNumbers { get; set; } = new ReadOnlyCollection<int>(new List<int>());
    }

    /// <summary>
    /// One fare of a filed fare quote, for some of its passengers.
    /// </summary>
    public class AirFiledFare
    {
        public ReadOnlyCollection<Person> Passengers { get; set; } = new ReadOnlyCollection<Person>(new List<Person>());

        public ReadOnlyCollection<AirFiledFareSegment> SegmentInformation { get; set; } = new ReadOnlyCollection<AirFiledFareSegment>(new List<AirFiledFareSegment>());

        public double BaseAmount { get; set; }

        public string BaseAmountCurrency { get; set; }

        public double? EquivalentAmount { get; set; }

        public string EquivalentAmountCurrency { get; set; }

        public double TaxAmount { get; set; }

        public double TotalAmount { get; set; }

        public string TotalAmountCurrency { get; set; }

        public string FareConstruction { get; set; }

        public ReadOnlyCollection<string> FareNotes { get; set; } = new ReadOnlyCollection<string>(new List<string>());

        public ReadOnlyCollection<AirTax> Taxes { get; set; } = new ReadOnlyCollection<AirTax>(new List<AirTax>());

        public DateTime? LastDateToTicket { get; set; }

        public bool IsNetFare { get; set; }

        public bool IsAirlinePrivateFare { get; set; }

        public bool IsAgencyPrivateFare { get; set; }

        public double? NetFareAmount { get; set; }

        public string NetFareCurrency { get; set; }
    }

    /// <summary>
    /// Ticketing state of one passenger of a filed fare quote.
    /// </summary>
    public class AirFiledFarePassenger
    {
        public Person Passenger { get; set; }

        public string TicketNumber { get; set; }

        public bool HasBeenTicketed { get; set; }
    }

    /// <summary>
    /// The fare details of one segment of a filed fare.
    /// </summary>
    public class AirFiledFareSegment
    {
        public int SegmentNumber { get; set; }

        public string FareBasis { get; set; }

        public string BaggageAllowance { get; set; }

        public DateTime? NotValidBeforeDate { get; set; }

        public DateTime? NotValidAfterDate { get; set; }
    }

    /// <summary>
    /// One tax of a fare.
    /// </summary>
    public class AirTax
    {
        public string Code { get; set; }

        public double Amount { get; set; }
    }

    /// <summary>
    /// The host's price for an itinerary.
    /// </summary>
    public class AirfareQuote
    {
        public double TotalFareAmount { get; set; }

        public double TotalBaseFareAmount { get; set; }

        public double TotalTaxAmount { get; set; }

        public string TotalFareCurrency { get; set; }

        public ReadOnlyCollection<AirFiledFare> Fares { get; set; } = new ReadOnlyCollection<AirFiledFare>(new List<AirFiledFare>());
    }

    /// <summary>
    /// A cabin to price in; the default asks for none in particular.
    /// </summary>
    public enum ClassOfService
    {
        Any,
        Economy,
        PremiumEconomy,
        Business,
        First
    }
}
