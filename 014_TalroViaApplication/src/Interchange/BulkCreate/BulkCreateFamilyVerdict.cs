using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// One would-be PRODUCT -- a head row and the variants it carries, costed
/// and counted -- the shopkeeper's glance at the paste before she confirms.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateFamilyVerdict(
    int HeadRowKey,
    BulkCreateRowClass Class,
    IReadOnlyList<int> OptionRowKeys,
    IReadOnlyList<string> Axes,
    int Options,
    decimal? LowestPrice,
    decimal? HighestPrice,
    decimal OpeningStock,
    decimal OpeningValue,
    // One priced entry per option-carrying row.
    IReadOnlyList<BulkCreateOptionPrice> Prices,
    IReadOnlyList<int> ProblemRowKeys,
    // How many of this family's values are new to the shop.
    int NewValueOptions)
{
    /// <summary>What this family brings in at the bill.</summary>
    public decimal Bought { get; init; }

    /// <summary>What those purchases cost the shop.</summary>
    public decimal BoughtValue { get; init; }
}
