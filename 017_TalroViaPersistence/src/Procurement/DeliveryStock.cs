using TalroVia.Application.Inventory;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// Plans the stock a delivery brings in: each line's lot (one the product already holds under that
/// number, or a new one the receipt opens) and the stock-in movement at the line's cost per base unit.
/// </summary>
internal sealed class DeliveryStock
{
    private readonly IBatchStore batches;
    private readonly IIdGenerator ids;

    internal DeliveryStock(IBatchStore batches, IIdGenerator ids)
    {
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(ids);
        this.batches = batches;
        this.ids = ids;
    }

    /// <summary>
    /// The delivery's plan, or null with <paramref name="refusedLine"/> set when a line names a lot the
    /// product holds under another expiry. A line is put in a lot when it names one and lots are
    /// tracked, for the business or for its product, or when its product tracks expiry.
    /// </summary>
    internal DeliveryPlan? PlanReceipt(
        IReadOnlyList<GoodsReceiptLine> lines, IReadOnlyList<StockedProduct> stocked, Guid supplierUid, Guid locationUid,
        Guid receiptUid, bool lotTracking, out int? refusedLine)
    {
        refusedLine = null;
        var lots = new List<Guid?>(lines.Count);
        var fresh = new List<Batch>();
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var number = (line.BatchNo ?? string.Empty).Trim();
            // An expiry-tracked product's stock is held in lots too (its sale names one): a line with no
            // number goes into the product's unnumbered lot of the same expiry.
            var byExpiry = number.Length == 0 && stocked[index].ExpiryTracked;
            if (!byExpiry && (number.Length == 0 || !(lotTracking || stocked[index].TracksConsignments)))
            {
                lots.Add(null);
                continue;
            }

            if ((byExpiry
                    ? batches.List(new BatchQuery(line.ProductUid)).Concat(fresh).FirstOrDefault(lot =>
                        lot.ProductUid == line.ProductUid && lot.BatchNo.Length == 0 && lot.ExpiresOn == line.ExpiresOn)
                    : batches.FindByNumber(line.ProductUid, number)) is { } existing)
            {
                if (line.ExpiresOn is { } expires && existing.ExpiresOn is { } held && expires != held)
                {
                    refusedLine = index;
                    return null;
                }

                lots.Add(existing.Uid);
                continue;
            }

            var opened = new Batch(ids.NewId(), line.ProductUid, number, null, line.ExpiresOn, UnitCostOf(line),
                null, supplierUid, receiptUid, BatchState.Active);
            fresh.Add(opened);
            lots.Add(opened.Uid);
        }

        return new DeliveryPlan([.. lines.Select((line, index) => new StockMovementRequest(
            line.ProductUid, locationUid, line.Quantity.ToBase(), MovementDirection.Increase,
            MovementReason.PurchaseReceipt, StockSourceType.PurchaseReceipt, receiptUid,
            UnitCost: UnitCostOf(line), BatchUid: lots[index], ExactCostEffect: line.LineTotal))])
        {
            BatchUids = lots,
            Fresh = fresh,
        };
    }

    /// <summary>The cost of one base unit of a line: its total over its base quantity.</summary>
    internal static Money UnitCostOf(GoodsReceiptLine line)
    {
        var baseQuantity = line.Quantity.ToBase().ScaledUnits;
        return baseQuantity <= 0
            ? line.UnitCost
            : Money.FromScaledUnits((long)((Int128)line.LineTotal.ScaledUnits * 1_000_000 / baseQuantity), line.UnitCost.Currency);
    }
}
