using TalroVia.Application.Catalog;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Conditions, Ptas and InStockOnly narrow results but do not start a search on their own, unlike
/// the other filters.
/// </summary>
internal sealed record FindFilterState(
    string? Category, string? Brand, bool InStockOnly,
    decimal? PriceFrom, decimal? PriceTo,
    IReadOnlySet<string> Options, IReadOnlySet<string> Conditions, IReadOnlySet<string> Ptas,
    FindSort Sort)
{
    /// <summary>
    /// A shared instance, so its empty sets must not be changed by any caller.
    /// </summary>
    internal static FindFilterState None { get; } = new(null, null, false, null, null,
        new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), FindSort.BestMatch);

    /// <summary>
    /// Whether the filter alone is enough to start a search.
    /// </summary>
    internal bool StartsSearch => Category is not null || Brand is not null
        || PriceFrom is not null || PriceTo is not null || Options.Count > 0;

    /// <summary>
    /// Any value that can take rows away.
    /// </summary>
    internal bool Narrows => Category is not null || Brand is not null || InStockOnly
        || PriceFrom is not null || PriceTo is not null || Options.Count > 0 || Conditions.Count > 0 || Ptas.Count > 0;
}

/// <summary>
/// Whether this device offers condition and PTA values to filter on.
/// </summary>
internal sealed record FindDeviceFacts(bool HasConditions, bool HasPta);

/// <summary>The Device results as the grouped set: one row per Model_Group, tails under it.</summary>
internal sealed record FindView(
    IReadOnlyList<ProductHit> Hits,
    IReadOnlyList<FamilySummary> Families,
    IReadOnlyDictionary<Guid, DeviceTailMatch> Units,
    int ProductCount);
