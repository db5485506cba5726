using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

/// <summary>One group-price profile as the summary lists it.</summary>
/// <remarks>
/// <para>
/// A group is described by its discount together with two tallies:
/// <see cref="SetPrices"/> (how many products have a price of its own) and
/// <see cref="HeldAtMinimum"/> (how many of those are held at a minimum).
/// </para>
/// </remarks>
[EditionFeature(Feature.StockKeeping)]
public sealed record GroupPriceSummary(
    Guid GroupUid,
    string Name,
    string NameUrdu,
    bool IsArchived,
    int Members,
    long DiscountScaledPercentage,
    int SetPrices,
    int HeldAtMinimum,
    DateTimeOffset? LastChangedUtc);
