namespace TalroVia.Domain.Inventory;

/// <summary>
/// Rebuilds a stock position from the ledger: each entry moves the position by its own signed quantity
/// and cost effect, in the order given, so the position is always the sum of the ledger.
/// </summary>
public static class StockMovementReconstruction
{
    /// <summary>The position <paramref name="opening"/> is left in after every entry of <paramref name="entries"/>.</summary>
    public static StockValuation Replay(StockValuation opening, IReadOnlyList<StockLedgerEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        StockValuation position = opening;
        foreach (StockLedgerEntry entry in entries)
        {
            position = position.Apply(entry.QuantityDelta, entry.CostEffect);
        }

        return position;
    }

    /// <summary>
    /// The stock card of one product at one location: the opening position, each entry with the running
    /// quantity and value it leaves, and the closing position.
    /// </summary>
    public static StockMovementReport Build(Guid productUid, Guid locationUid, StockValuation opening, IReadOnlyList<StockLedgerEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        List<StockMovementLine> lines = new(entries.Count);
        StockValuation position = opening;
        foreach (StockLedgerEntry entry in entries)
        {
            position = position.Apply(entry.QuantityDelta, entry.CostEffect);
            lines.Add(new StockMovementLine(entry, position.TotalQuantity, position.TotalValue));
        }

        return new StockMovementReport(productUid, locationUid, opening, lines, position);
    }
}
