using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The page tiles of the سجل المرتجعات: the value sent back this month and
/// the number of returns this month.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public sealed record PurchaseReturnTiles(
    Money SentBackThisMonth,
    int ReturnsThisMonth);

/// <summary>
/// One page of the سجل المرتجعات: the rows, the total count, the page tiles,
/// and the footer total. <see cref="Items"/> never returns null.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public sealed record PurchaseReturnListPage(
    IReadOnlyList<PurchaseReturnRow> Rows,
    int TotalCount,
    PurchaseReturnTiles Tiles,
    Money ListedTotal)
{
    /// <summary>
    /// Positional records accept a null Rows list, so this falls back to an empty array; callers
    /// can enumerate Items without a null check even when Rows was never set.
    /// </summary>
    public IReadOnlyList<PurchaseReturnRow> Items => Rows ?? Array.Empty<PurchaseReturnRow>();
}
