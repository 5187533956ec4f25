// Stand-in for Travelport TravelData (the host's booking model, not served): namespaces the plugin
// imports but takes nothing from. Each holds one internal marker so that it exists.
namespace Travelport.TravelData.ServiceFees
{
    /// <summary>
    /// Marks the namespace.
    /// </summary>
    internal static class ServiceFeesNamespaceMarker
    {
    }
}

namespace Travelport.TravelData.Services
{
    /// <summary>
    /// Marks the namespace.
    /// </summary>
    internal static class ServicesNamespaceMarker
    {
    }
}

namespace Travelport.TravelData.BagAllowances
{
    /// <summary>
    /// Marks the namespace.
    /// </summary>
    internal static class BagAllowancesNamespaceMarker
    {
    }
}

namespace Travelport.TravelData.Filters
{
    /// <summary>
    /// Marks the namespace.
    /// </summary>
    internal static class FiltersNamespaceMarker
    {
    }
}

namespace Travelport.TravelData.XmlParser
{
    /// <summary>
    /// Marks the namespace.
    /// </summary>
    internal static class XmlParserNamespaceMarker
    {
    }
}

namespace Travelport.TravelData.Vendors.Galileo.Mapping.Air
{
    /// <summary>
    /// Marks the namespace.
    /// </summary>
    internal static class AirMappingNamespaceMarker
    {
    }
}
