using System.Collections.Frozen;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Settings;

// The unit choices per business type, single-sourced: every reader of a
// type's units goes through BusinessTypeUnits.For(type). A type without its
// own list gets the Unspecified one.
public static class BusinessTypeUnits
{
    private static readonly string[] Counting =
        ["piece", "dozen", "pair", "box", "pack", "packet", "carton", "bundle"];

    private static readonly string[] Weighed =
        ["gram", "kilogram", "litre"];

    private static readonly string[] Imperial =
        ["ounce", "pound"];

    // Pharmacy's pack set; millilitre is the liquid medicine volume.
    private static readonly string[] PharmacyPacks =
        ["strip", "bottle", "tube", "sachet", "millilitre"];

    // The lengths cut-by-measure goods are sold in.
    private static readonly string[] Fabric =
        ["millimetre", "metre", "foot", "yard"];

    // Corded goods' lengths: narrower than the fabric list.
    private static readonly string[] Cable =
        ["millimetre", "metre", "foot"];

    private static readonly FrozenDictionary<BusinessType, IReadOnlyList<UnitDefinition>> Map =
        Build();

    /// <summary>
    /// Types with no entry in the map, including any added later, fall back to the Unspecified list
    /// rather than throwing.
    /// </summary>
    public static IReadOnlyList<UnitDefinition> For(BusinessType type) =>
        Map.TryGetValue(type, out var list) ? list : Map[BusinessType.Unspecified];

    private static FrozenDictionary<BusinessType, IReadOnlyList<UnitDefinition>> Build()
    {
        // Supermarket and General take every shipped unit, so a newly shipped unit reaches them
        // without editing any list.
        var all = ShippedUnits.All.Select(unit => unit.Code).ToArray();

        var seedLists = new Dictionary<BusinessType, string[]>
        {
            [BusinessType.Unspecified] = Counting,
            [BusinessType.Kiryana] = [.. Counting, .. Weighed, .. Imperial],
            [BusinessType.Bakery] = [.. Counting, .. Weighed, .. Imperial],
            [BusinessType.Pharmacy] = [.. Counting, .. Weighed, .. PharmacyPacks],
            [BusinessType.Apparel] = [.. Counting, .. Weighed, .. Imperial],
            [BusinessType.Hardware] = [.. Counting, .. Cable],
            [BusinessType.Shoes] = Counting,
            [BusinessType.Electronics] = Counting,
            [BusinessType.Appliances] = Counting,
            [BusinessType.Stationery] = Counting,
            [BusinessType.Cosmetics] = Counting,
            [BusinessType.Supermarket] = all,
            [BusinessType.General] = all,
        };

        // Output keeps the ShippedUnits.All order, not the seed list order, and codes missing from
        // the shipped units are silently dropped. Duplicates such as "millimetre" in both Fabric
        // and Cable yield one definition.
        return seedLists.ToFrozenDictionary(
            entry => entry.Key,
            entry => (IReadOnlyList<UnitDefinition>)ShippedUnits.All
                .Where(unit => entry.Value.Contains(unit.Code, StringComparer.Ordinal))
                .ToArray());
    }
}
