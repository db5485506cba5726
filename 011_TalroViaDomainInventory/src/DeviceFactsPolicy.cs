using TalroVia.Core.Devices;


namespace TalroVia.Domain.Inventory;

/// <summary>
/// Adds the country rule on top of a type's own fact list.
/// </summary>
public static class DeviceFactsPolicy
{
    /// <summary>The one country that asks whether a unit is PTA-approved.</summary>
    public const string PtaCountry = "PK";

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "pk" or "PK " is not the PTA country.
    /// </summary>
    public static bool AsksForPta(string country) => country == PtaCountry;

    /// <summary>Wanted or not for one unit of a type in one country.</summary>
    public static bool Asks(DeviceType type, DeviceFactKey fact, string country) =>
        DeviceTypes.For(type).Asks(fact) && (fact != DeviceFactKey.PtaApproved || AsksForPta(country));
}
