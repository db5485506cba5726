namespace TalroVia.Application.Settings;

/// <summary>
/// The return window, in days, each business type is given.
/// </summary>
public static class BusinessTypeReturnWindows
{
    /// <summary>
    /// These keys decide which types get a return-window entry in BusinessTypePreset. A type absent
    /// here, such as Restaurant, Wholesale or Hardware, gets none.
    /// </summary>
    public static IEnumerable<BusinessType> Types => Days.Keys;

    public static int? DaysFor(BusinessType type) => Days.TryGetValue(type, out int days)
        ? days
        : null;

    /// <summary>
    /// The days per type; a type not listed here has no return window seeded.
    /// </summary>
    private static readonly IReadOnlyDictionary<BusinessType, int> Days = new Dictionary<BusinessType, int>
    {
        [BusinessType.Kiryana] = 7,
        [BusinessType.Supermarket] = 14,
        [BusinessType.Bakery] = 1,
        [BusinessType.Pharmacy] = 7,
        [BusinessType.Apparel] = 14,
        [BusinessType.Shoes] = 14,
        [BusinessType.Electronics] = 7,
        [BusinessType.Computers] = 7,
        [BusinessType.Appliances] = 7,
        [BusinessType.General] = 14,
        [BusinessType.Stationery] = 7,
        [BusinessType.Cosmetics] = 7,
    };
}
