using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

/// <summary>
/// One price change inside <see cref="SetGroupPricesRequest"/>: the product
/// the change is for and its new price.
/// </summary>
[EditionFeature(Feature.CustomerGroups)]
public readonly record struct GroupPriceChange(Guid ProductUid, Money Price);

/// <summary>
/// Set several per-group prices for one customer group in a single request.
/// </summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed record SetGroupPricesRequest(
    Guid GroupUid, IReadOnlyList<GroupPriceChange> Changes)
{
    /// <summary>
    /// The upper limit on changes in one request; with 1,000 it allows at most 1,000 lines per
    /// group per call.
    /// </summary>
    public const int MaxChanges = 1_000;
}

/// <summary>
/// Remove the per-group price of one product for one customer group.
/// </summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed record ClearGroupPriceRequest(Guid GroupUid, Guid ProductUid);

/// <summary>
/// The result of a group price change: its verdict, how many prices changed
/// and the refused lines.
/// </summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed record GroupPriceChangeOutcome(
    GroupPriceVerdict Verdict, int Changed, IReadOnlyList<GroupPriceRefusal> Refusals);

/// <summary>
/// A request for the group price summary, optionally including archived
/// products.
/// </summary>
[EditionFeature(Feature.CustomerGroups)]
public sealed record GroupPriceSummaryRequest(bool IncludeArchived = false);
