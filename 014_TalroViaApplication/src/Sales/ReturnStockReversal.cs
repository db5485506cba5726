namespace TalroVia.Application.Sales;

using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

/// <summary>
/// Reads back the stock a COMPLETED RETURN put back, straight from the ledger, and builds the exact movements that
/// remove it again.
/// </summary>
/// <remarks>
/// <para>
/// It returns EXACT movement REQUESTS rather than posting anything, so the caller drives one validated
/// <c>InventoryExchange</c> — it never writes to the ledger alongside the exchange.
/// </para>
/// <para>
/// Each compensation carries the negated cost effect of the entry it undoes, so the reversal takes off exactly
/// the cost the return put on, and nothing when the return carried no cost.
/// </para>
/// <para>
/// What is reversed is read STRUCTURALLY — the return's own stock entries — never re-derived from the stated
/// quantity.
/// </para>
/// </remarks>
public static class ReturnStockReversal
{
    /// <summary>The movements that remove a completed return's restock, each returned EXACTLY.</summary>
    /// <param name="stockLedger">The movement ledger the compensations are read back from.</param>
    /// <param name="returnUid">The return document whose restock is being undone.</param>
    /// <returns>One EXACT compensation, in the ledger's order, for every non-negative return entry the document posted; empty when it posted none.</returns>
    public static List<StockMovementRequest> Of(IStockLedgerQuery stockLedger, Guid returnUid)
    {
        ArgumentNullException.ThrowIfNull(stockLedger);

        var compensating = new List<StockMovementRequest>();
        foreach (var entry in stockLedger.Read(new(SourceUid: returnUid)))
        {
            // Only the return's own restock is undone: entries of any other reason, and negative ones, are left
            // alone. The compensation is the entry's own shape, and its cost is -its cost effect EXACTLY.
            if (entry.Reason != MovementReason.SaleReturn || entry.QuantityDelta.IsNegative)
            {
                continue;
            }

            compensating.Add(StockMovementRequest.Compensating(entry,
                MovementReason.VoidReversal,
                StockSourceType.SaleReturn,
                returnUid) with
            { ExactCostEffect = -entry.CostEffect });
        }

        return compensating;
    }
}
