using TalroVia.Core.Devices;

namespace TalroVia.Application.Settings;

/// <summary>
/// What a business is, and what to do differently because of it.
/// </summary>
public static class BusinessTypes
{
    /// <summary>
    /// The code is what gets stored, so changing an existing string would stop saved values from
    /// parsing back. The order of this list is also the order the picker shows.
    /// </summary>
    private static readonly IReadOnlyList<(BusinessType Type, string Code)> Codes =
    [
        (BusinessType.Kiryana,    "kiryana"),
        (BusinessType.Supermarket,"supermarket"),
        (BusinessType.Bakery,     "bakery"),
        (BusinessType.Pharmacy,   "pharmacy"),
        (BusinessType.Cosmetics,  "cosmetics"),
        (BusinessType.Apparel,    "apparel"),
        (BusinessType.Shoes,      "shoes"),
        (BusinessType.Stationery, "stationery"),
        (BusinessType.Wholesale,  "wholesale"),
        (BusinessType.Restaurant, "restaurant"),
        (BusinessType.Electronics,"electronics"),
        (BusinessType.Computers,  "computers"),
        (BusinessType.Appliances, "appliances"),
        (BusinessType.Hardware,   "hardware"),
        (BusinessType.General,    "general"),
    ];

    /// <summary>What the picker offers. Unspecified is a fallback, not a choice.</summary>
    public static IReadOnlyList<BusinessType> Choosable { get; } =
        [.. Codes.Select(entry => entry.Type)];

    /// <summary>
    /// A straight scan of a fixed list of fifteen entries, which costs nothing worth caching.
    /// </summary>
    public static string CodeOf(BusinessType type)
    {
        // Unspecified has no entry here, so it falls through to the empty string.
        foreach (var (candidate, code) in Codes)
        {
            if (candidate == type)
            {
                return code;
            }
        }

        // Unknown value: emit nothing rather than refuse to save.
        return string.Empty;
    }

    /// <summary>
    /// The reverse of CodeOf; any input that cannot be matched comes back as Unspecified and never
    /// throws.
    /// </summary>
    public static BusinessType Parse(string? code)
    {
        // Null, empty and all-whitespace codes all mean that no type was chosen.
        if (string.IsNullOrWhiteSpace(code))
        {
            return BusinessType.Unspecified;
        }

        // Surrounding spaces are removed and case is ignored when matching, so " Bakery " parses
        // as Bakery.
        var trimmed = code.Trim();
        foreach (var (type, candidate) in Codes)
        {
            if (string.Equals(candidate, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return type;
            }
        }

        // An unknown code is treated the same as a missing one.
        return BusinessType.Unspecified;
    }

    /// <summary>The translation key for a type's display name.</summary>
    public static string ResourceKeyOf(BusinessType type) => "settings.business-type." + (type switch
    {
        BusinessType.Unspecified => "unspecified",
        BusinessType.Kiryana => "kiryana",
        BusinessType.Supermarket => "supermarket",
        BusinessType.Bakery => "bakery",
        BusinessType.Pharmacy => "pharmacy",
        BusinessType.Apparel => "apparel",
        BusinessType.Shoes => "shoes",
        BusinessType.Stationery => "stationery",
        BusinessType.Cosmetics => "cosmetics",
        BusinessType.Wholesale => "wholesale",
        BusinessType.Restaurant => "restaurant",
        BusinessType.Electronics => "electronics",
        BusinessType.Computers => "computers",
        BusinessType.Appliances => "appliances",
        BusinessType.Hardware => "hardware",
        BusinessType.General => "general",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Not a declared business type."),
    });

    /// <summary>
    /// A supermarket shows the pharmacy fields too, but new products there do not start as
    /// medicine.
    /// </summary>
    public static bool ShowsPharmacyFields(BusinessType type) =>
             type is BusinessType.Pharmacy or BusinessType.Supermarket;

    /// <summary>
    /// Pharmacy is the only type for which new products default to medicine.
    /// </summary>
    public static bool StartsNewProductsAsMedicine(BusinessType type) =>
        type == BusinessType.Pharmacy;

    /// <remarks>
    /// A supermarket stays <c>false</c> here, as do pharmacy, bakery and stationery;
    /// every other type starts with price changes allowed.
    /// </remarks>
    public static bool AllowsPriceChangeByDefault(BusinessType type) =>
        type is not (BusinessType.Pharmacy
        or BusinessType.Bakery
        or BusinessType.Supermarket
        or BusinessType.Stationery);

    /// <summary>
    /// Restaurant is the only type that shows the kitchen name.
    /// </summary>
    public static bool ShowsKitchenName(BusinessType type) =>
        type == BusinessType.Restaurant;

    /// <summary>The types the app knows by name but is not behind yet.</summary>
    public static bool IsComingSoon(BusinessType type) =>
        type is BusinessType.Wholesale or BusinessType.Hardware;

    /// <summary>
    /// Supermarket is included alongside the two types that sell in sizes.
    /// </summary>
    public static bool SeedsSizeLabels(BusinessType type) =>
        type is BusinessType.Apparel or BusinessType.Shoes or BusinessType.Supermarket;

    /// <remarks>
    /// Electronics, computers and appliances sell something that individually fails —
    /// a serial number says which one came back. Supermarket is in the set because it
    /// may carry any of those ranges.
    /// </remarks>
    public static bool SellsDevices(BusinessType type) => type is
        BusinessType.Electronics or BusinessType.Supermarket
        or BusinessType.Computers or BusinessType.Appliances;

    /// <remarks>
    /// Supermarket sits in the same set as <see cref="SellsDevices"/> for the same reason:
    /// it may run any item branch.
    /// </remarks>
    public static bool ShowsElectronicsChoice(BusinessType type) => type is
        BusinessType.Electronics or BusinessType.Supermarket
        or BusinessType.Computers or BusinessType.Appliances;

    /// <remarks>
    /// Every business that can sell weighed produce seeds the estimate labels; the others
    /// would be given a list of things they never buy.
    /// </remarks>
    public static bool SeedsWeighedLabels(BusinessType type) =>
        type is BusinessType.Kiryana or BusinessType.General or BusinessType.Bakery or BusinessType.Supermarket;

    /// <summary>
    /// Only where batch and expiry tracking has a use.
    /// </summary>
    public static bool SeedsBatchLabels(BusinessType type) =>
        type is BusinessType.Pharmacy or BusinessType.Supermarket or BusinessType.Cosmetics;

    /// <summary>
    /// What a fresh business starts defaulting to for the batch field: only a pharmacy or
    /// cosmetics business records expiry.
    /// </summary>
    public static bool TracksExpiryByDefault(BusinessType type) =>
        type is BusinessType.Pharmacy or BusinessType.Cosmetics;

    /// <summary>
    /// The alert window and the look-back window, in days, a business of that type starts
    /// with. A type that records nothing gets neither.
    /// </summary>
    public static (int? AlertDays, int? LookbackDays) ExpiryWindowsFor(BusinessType type) => type switch
    {
        BusinessType.Pharmacy  => (90, 30),
        BusinessType.Cosmetics => (60, 30),
        BusinessType.Kiryana or BusinessType.Supermarket => (30, 7),
        BusinessType.Bakery    => (3, 1),
        _ => (null, null),
    };

    /// <summary>Only where "is this the same physical unit" means something.</summary>
    public static bool TracksSerialsByDefault(BusinessType type) => type is
        BusinessType.Electronics
        or BusinessType.Computers or BusinessType.Appliances;

    /// <summary>What a business of that type sells, for the seeds and the defaults.</summary>
    public static DeviceType DefaultDeviceTypeOf(BusinessType type) => type switch
    {
        BusinessType.Electronics => DeviceType.Phone,
        BusinessType.Computers   => DeviceType.Laptop,
        BusinessType.Appliances  => DeviceType.Appliance,
        _                        => DeviceType.None,
    };

    /// <summary>
    /// The unit a business of that type sells by, as its code.
    /// </summary>
    public static string DefaultUnitCodeOf(BusinessType type) => type switch
    {
        BusinessType.Pharmacy => "strip",
        BusinessType.Shoes    => "pair",
        _                     => "piece",
    };
}
