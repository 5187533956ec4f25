// Stand-in for Travelport TravelData (the host's booking model, not served): vendors, locations,
// equipment, currencies, countries and the agency, in Travelport.TravelData.
namespace Travelport.TravelData
{
    /// <summary>
    /// A vendor: an airline, a hotel chain or a car company.
    /// </summary>
    public class Vendor
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public string ShortName { get; set; }
    }

    /// <summary>
    /// A place known by its IATA code: an airport or a city.
    /// </summary>
    public class IataLocation
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public string CityName { get; set; }

        public string CountryCode { get; set; }

        public string CountryName { get; set; }

        public bool IsAirport { get; set; }
    }

    /// <summary>
    /// An aircraft type.
    /// </summary>
    public class AirEquipment
    {
        public string Code { get; set; }

        public string ShortName { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// A currency, by its ISO code.
    /// </summary>
    public class Currency
    {
        public Currency(string code)
        {
            Code = code;
        }

        public string Code { get; set; }

        public override string ToString()
        {
            return Code ?? string.Empty;
        }
    }

    /// <summary>
    /// A country.
    /// </summary>
    public class Country
    {
        public string Name { get; set; }

        public string IsoCodeAlpha2 { get; set; }
    }

    /// <summary>
    /// The agency the session is signed on to.
    /// </summary>
    public class AgencyInformation
    {
        public string Address { get; set; }

        public string AgencyAccountNumber { get; set; }

        public string Identifier { get; set; }

        public string Name { get; set; }

        public string City { get; set; }

        public Country Country { get; set; }
    }
}
