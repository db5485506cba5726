using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The outcome of a POS product search: the matched hits, whether the list
/// was cut at the limit, and the presentation data the picker renders.
/// </summary>
public readonly record struct ProductSearchResult(IReadOnlyList<ProductHit> Hits, bool Truncated)
{
    /// <summary>
    /// Declaring the positional parameters again keeps them init-only, so a result changes only
    /// through a `with` copy. The generated equality compares Hits by reference, not element by
    /// element.
    /// </summary>
    public IReadOnlyList<ProductHit> Hits { get; init; } = Hits;
    /// <summary>
    /// Truncated is only a flag. How many matches exist beyond the cut comes from TotalMatches,
    /// when that is set.
    /// </summary>
    public bool Truncated { get; init; } = Truncated;

    /// <summary>
    /// The unit a repeated scan applies to, when there is one.
    /// </summary>
    public string? RepeatedScanUnit { get; init; }

    public bool GtinFormsAmbiguous { get; init; }

    /// <summary>
    /// Hits grouped by family &#8212; one card per family &#8212; with every
    /// option inside.
    /// </summary>
    public IReadOnlyList<FamilySummary>? Families { get; init; }

    /// <summary>The number of matches, when known.</summary>
    public int? TotalMatches { get; init; }

    /// <summary>
    /// Recovery suggestions accompanying this result.
    /// </summary>
    public IReadOnlyList<TalroVia.Application.Catalog.Search.SearchSuggestion> Suggestions { get; init; } =
        Array.Empty<TalroVia.Application.Catalog.Search.SearchSuggestion>();
}

/// <summary>
/// A grouped family ready to render in the POS picker (no
/// financial logic inside, but carries the picker's already-resolved data
/// Money/Quantity pairs and identity).
/// </summary>
public sealed record FamilySummary(
    Guid Uid,
    string Name,
    string Sku,
    string Brand,
    string Category,
    string GenericName,
    string SaltComposition,
    IReadOnlyList<ProductHit> Options,
    Money? LowestPrice,
    Money? HighestPrice,
    Quantity? Stock,
    StockCondition? Condition,
    bool HoldsStock);

/// <summary>
/// One row of a product's pack ladder: the level id and the factor to its
/// unit below, plus the own unit a multiplying level switches to when it is
/// the chosen level.
/// </summary>
public sealed record PackRow(Guid? LevelUid, string UnitCode, long Factor, string OwnUnitCode)
{
    /// <summary>null = the base unit; otherwise the conversion's id.</summary>
    public Guid? LevelUid { get; init; } = LevelUid;

    /// <summary>
    /// This is the unit code of this level itself. It is separate from OwnUnitCode, which applies
    /// only when a multiplying level is the chosen one.
    /// </summary>
    public string UnitCode { get; init; } = UnitCode;
    /// <summary>
    /// This is the count of the unit below that one of this level holds. For example, Factor 10
    /// means one of this pack equals 10 of the next unit down. It is a long so that products of
    /// factors across the ladder have room to grow.
    /// </summary>
    public long Factor { get; init; } = Factor;

    /// <summary>Its unit code when the cashier switched to it (multiplying only).</summary>
    public string OwnUnitCode { get; init; } = OwnUnitCode;

    /// <summary>No id = the pack below is the base itself.</summary>
    public bool IsBase => LevelUid is null;

    /// <summary>
    /// Display order of this row within the pack ladder.
    /// </summary>
    public int Position { get; init; }

    /// <summary>Units this pack splits into when it is not an innermost level.</summary>
    public long InnerCount { get; init; }

    /// <summary>Unit code naming InnerCount (empty when this pack is innermost).</summary>
    public string InnerUnitCode { get; init; } = string.Empty;
}
