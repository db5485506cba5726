using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Which purchase orders to show on the orders hub, and how many. Every field optional except the day the list
/// is anchored on.
/// </summary>
public sealed record PurchaseOrderQuery
{
    /// <summary>The shop's «today» — the anchor for «late».</summary>
    public required DateOnly Today { get; init; }
    public Guid? SupplierUid { get; init; }
    /// <summary>
    /// An empty list sets no status filter rather than matching nothing.
    /// </summary>
    public IReadOnlyList<PurchaseOrderStatus> Statuses { get; init; } = [];
    public Guid? LocationUid { get; init; }
    /// <summary>Ordered on or after this day.</summary>
    public DateOnly? From { get; init; }
    /// <summary>Ordered on or before this day.</summary>
    public DateOnly? To { get; init; }
    /// <summary>At least this much.</summary>
    public Money? MinimumTotal { get; init; }
    /// <summary>
    /// At most this much; pairs with MinimumTotal as an optional range.
    /// </summary>
    public Money? MaximumTotal { get; init; }
    /// <summary>The expected day has passed and the order is not yet complete.</summary>
    public bool LateOnly { get; init; }
    /// <summary>Only orders built from the demand list.</summary>
    public bool DemandListsOnly { get; init; }
    /// <summary>Only orders with a line whose cost has not been confirmed yet.</summary>
    public bool CostsToConfirmOnly { get; init; }
    /// <summary>
    /// Empty means no text search.
    /// </summary>
    public string Search { get; init; } = string.Empty;
    public int Offset { get; init; }
    /// <summary>
    /// Defaults to 100 rows; with Offset it pages the list, and Offset counts rows skipped, not
    /// pages.
    /// </summary>
    public int Limit { get; init; } = 100;
}
