using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Turns ledger rows into reader-facing movement rows. The catalogue's
/// vocabulary map (<see cref="MovementBuckets"/>) supplies the bucket sort key, and every
/// money field is null unless <c>product.view.cost</c> was present, matching
/// <c>ProductQuery.ReadCost</c>.
/// </summary>
internal static class StockMovementRows
{
    /// <summary>
    /// Names the rows against pre-fetched directories. The per-row adjustment wins over
    /// the physical delta.
    /// </summary>
    /// <param name="names">The directory seam resolving document numbers and user names.</param>
    /// <param name="entries">Rows in ledger order, each with its adjustment (null for a non-adjustment row).</param>
    /// <param name="showsCost">Present the cost pair when true and leave it null otherwise — the role gate, enforced here so no caller can forget it.</param>
    internal static IReadOnlyList<StockMovementRow> Name(
        IStockNameDirectory names,
        IReadOnlyList<(StockLedgerEntry, Quantity?)> entries,
        bool showsCost)
    {
        // Each distinct (source type, source uid) pair is looked up once; duplicate rows share one
        // directory entry.
        var documents = names.Documents(
            [.. entries.Select(row => new StockDocumentRef(row.Item1.SourceType, row.Item1.SourceUid)).Distinct()]);
        // One user lookup for the whole batch, however many rows a user signed.
        var users = names.Users([.. entries.Select(row => row.Item1.UserUid).Distinct()]);

        return entries
            .Select(row =>
            {
                var entry = row.Item1;
                // The result is keyed by source uid alone, so a miss leaves facts null and the
                // number and note fall back to empty strings.
                documents.TryGetValue(entry.SourceUid, out var facts);

                return new StockMovementRow(
                    entry.Uid,
                    entry.OccurredAt,
                    entry.BusinessDay,
                    entry.LocationUid,
                    entry.Reason,
                    MovementBuckets.BucketOf(entry.Reason, entry.SourceType),
                    entry.SourceType,
                    entry.SourceUid,
                    facts?.Number ?? string.Empty,
                    entry.UserUid,
                    users.TryGetValue(entry.UserUid, out var user) ? user : string.Empty,
                    entry.QuantityDelta,
                    row.Item2 ?? entry.QuantityDelta,
                    facts?.Note ?? string.Empty,
                    showsCost ? entry.UnitCostApplied : null,
                    showsCost ? entry.CostEffect : null);
            })
            .ToArray();
    }
}
