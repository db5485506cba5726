using TalroVia.Domain.Inventory;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// A delivery's stock plan: one stock-in movement per receipt line, in receipt line
/// order, planned before the receipt has its uid. The receipt that takes the delivery
/// in names itself as the movements' source.
/// </summary>
public sealed record DeliveryPlan(IReadOnlyList<StockMovementRequest> Lines)
{
    /// <summary>The planned movements, each sourced from the receipt that records them.</summary>
    public IReadOnlyList<StockMovementRequest> MovementsFor(Guid receiptUid) =>
        [.. Lines.Select(line => line with { SourceType = StockSourceType.PurchaseReceipt, SourceUid = receiptUid })];
}
