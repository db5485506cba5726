using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Inventory;

/// <summary>
/// A reorder line: <c>ProductUid</c> + <c>Quantity</c> to order.
/// </summary>
[EditionFeature(Feature.PurchaseOrders)]
public readonly record struct ReorderOrderLine(Guid ProductUid, Quantity Quantity);

/// <summary>Reorder request for a location and order date with the <paramref name="Lines"/> to order.</summary>
[EditionFeature(Feature.PurchaseOrders)]
public sealed record CreateOrdersFromReorder(Guid ClientKey, Guid LocationUid, DateOnly OrderDate, IReadOnlyList<ReorderOrderLine> Lines, bool DemandListForUnassigned = false);

/// <summary>
/// A line left without an order; <see cref="Reason"/> tells why, <see cref="Verdict"/> optionally carries the purchase order verdict.
/// </summary>
[EditionFeature(Feature.PurchaseOrders)]
public sealed record ReorderNotPlaced(Guid ProductUid, ReorderNotPlacedReason Reason, PurchaseOrderVerdict? Verdict = null);

/// <summary>
/// Creation result: supplier drafts in <c>Orders</c>, the optional demand list in <c>DemandList</c>; <c>NotPlaced</c> are lines without any order.
/// A null list is treated as empty.
/// </summary>
[EditionFeature(Feature.PurchaseOrders)]
public sealed record CreateOrdersFromReorderOutcome(
    IReadOnlyList<PurchaseOrderOutcome>? Orders,
    IReadOnlyList<ReorderNotPlaced>? NotPlaced,
    PurchaseOrderOutcome? DemandList = null,
    int DemandListProducts = 0)
{
    /// <summary>
    /// Callers can read Drafts without a null check: a null Orders yields a shared empty array, so
    /// the result is never null and has no items to modify.
    /// </summary>
    public IReadOnlyList<PurchaseOrderOutcome> Drafts => Orders ?? Array.Empty<PurchaseOrderOutcome>();
    /// <summary>
    /// Same rule for NotPlaced: null reads as an empty list, so a result built without any unplaced
    /// lines still reports zero entries instead of throwing.
    /// </summary>
    public IReadOnlyList<ReorderNotPlaced> Unplaced => NotPlaced ?? Array.Empty<ReorderNotPlaced>();
}
