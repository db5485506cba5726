using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Where a position's current minus began. The owner's answer to
/// "how did it get like that" is not the present count — it is the movements since the
/// running balance last went through zero.
/// </summary>
internal static class NegativeStockCrossing
{
    /// <returns>
    /// The index of the last row that carried the running balance from zero or above to
    /// below zero by its delta; -1 when no row did.
    /// </returns>
    internal static int Last(IReadOnlyList<StockLedgerEntry> entries)
    {
        // The replay starts at zero, so the entries must be the complete ledger in chronological
        // order for the balance to be right.
        long balance = 0;
        var crossing = -1;
        for (var i = 0; i < entries.Count; i++)
        {
            var before = balance;
            balance += entries[i].QuantityDelta.ScaledUnits;
            // Only a step from zero or above to below counts; going from -3 to -5 does not. Deltas
            // +5, -8, +4, -2 cross at index 1 (5 to -3) and again at index 3 (1 to -1), giving 3.
            if (before >= 0 && balance < 0)
            {
                crossing = i;
            }
        }

        return crossing;
    }
}
