/*
 * Recomputes the stored quantity of each batch at each location that an ingress touched, by
 * summing that pair's deltas in stock_ledger and writing the result into batch_position.
 * RebuildAsync returns early on an empty list, reads the clock once, then hands the synchronous
 * Rebuild to the writer as a single submission. Rebuild skips repeated pairs and calls Sum and
 * then Write for each new one. A pair whose sum comes out negative gets an incident instead of a
 * write, so its existing batch_position row stays as it was and the pair is counted for
 * reconciliation rather than as rewritten.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>Implements the projection rebuild: one read of
/// <c>stock_ledger</c>'s covering index per pair, one upsert per result, in one submission so a
/// concurrent reader never sees one ingress's rows projected and the next ingress's not. This
/// writes no journal row — replaying the body left the journal untouched, and a
/// rebuild is recomputable from the ledger, so journaling it would add rows that say nothing no
/// recomputation says.</summary>
[EditionFeature(Feature.AdvancedSync)]
public sealed class SqliteBatchPositionRebuild : IBatchPositionRebuild
{
    /// <summary>
    /// coalesce turns the NULL that sum gives over zero matching rows into 0, so a pair with no
    /// ledger entries projects to a quantity of zero.
    /// </summary>
    private const string SumSql =
        """
        SELECT coalesce(sum(qty_delta_e6), 0)
        FROM stock_ledger
        WHERE batch_uid = ?1 AND location_uid = ?2;
        """;

    /// <summary>
    /// Assigning excluded.qty_e6 replaces the stored quantity with the fresh sum instead of adding
    /// to it, so rebuilding the same pair twice leaves the same row.
    /// </summary>
    private const string UpsertSql =
        """
        INSERT INTO batch_position (batch_uid, location_uid, qty_e6)
        VALUES (?1, ?2, ?3)
        ON CONFLICT (batch_uid, location_uid) DO UPDATE SET qty_e6 = excluded.qty_e6;
        """;

    private readonly DatastoreWriter writer;
    private readonly IIdGenerator ids;
    private readonly IClock clock;

    public SqliteBatchPositionRebuild(DatastoreWriter writer, IIdGenerator ids, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.ids = ids;
        this.clock = clock;
    }

    /// <inheritdoc />
    public async Task<BatchRebuildResult> RebuildAsync(IReadOnlyList<BatchPlacement> touched, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(touched);
        if (touched.Count == 0)
        {
            return new BatchRebuildResult(0, 0);
        }

        // Read once, so every incident in this call carries the same detection time; milliseconds
        // times 1000 gives microseconds, e.g. 1500 ms becomes 1,500,000.
        long detectedAt = clock.Effective.ToUnixTimeMilliseconds() * 1000;
        // The incident log is built inside the delegate on the submission's own connection, so
        // incident rows and projection rows are written in the same submission.
        return await writer.Submit(
            connection => Rebuild(connection, touched, new SqliteSyncIncidentLog(connection, ids), detectedAt),
            cancellationToken).ConfigureAwait(false);
    }

    private static BatchRebuildResult Rebuild(
        DatastoreConnection connection, IReadOnlyList<BatchPlacement> touched, SqliteSyncIncidentLog incidents, long detectedAt)
    {
        int rewritten = 0;
        int needsReconciliation = 0;
        var handled = new HashSet<(Guid Batch, Guid Location)>();
        foreach (BatchPlacement placement in touched)
        {
            // Only the first placement for a pair is processed, so when a pair repeats, the first
            // placement's OriginDeviceOrdinal is the one an incident records.
            if (!handled.Add((placement.BatchUid, placement.LocationUid)))
            {
                continue;
            }
            long quantity = Sum(connection, placement);
            // A negative total is reported and skipped, not clamped to zero, so the projection row
            // is left untouched and the second count of the result goes up.
            if (quantity < 0)
            {
                incidents.Record(new SyncIncident(
                    SyncIncidentKind.ImpossibleStateDisclosed,
                    SyncIncidentReason.NegativeStockAfterMerge,
                    placement.OriginDeviceOrdinal,
                    placement.BatchUid,
                    detectedAt));
                needsReconciliation++;
                continue;
            }
            Write(connection, placement, quantity);
            rewritten++;
        }

        return new BatchRebuildResult(rewritten, needsReconciliation);
    }

    private static long Sum(DatastoreConnection connection, BatchPlacement placement)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SumSql);
        try
        {
            raw.sqlite3_bind_blob(statement, 1, Uid(placement.BatchUid));
            raw.sqlite3_bind_blob(statement, 2, Uid(placement.LocationUid));
            // An aggregate without GROUP BY yields one row, so the 0L fallback only applies when a
            // step returns no row at all.
            return SqliteCall.Step(statement, connection.Handle) ? raw.sqlite3_column_int64(statement, 0) : 0L;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    private static void Write(DatastoreConnection connection, BatchPlacement placement, long quantity)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, UpsertSql);
        try
        {
            raw.sqlite3_bind_blob(statement, 1, Uid(placement.BatchUid));
            raw.sqlite3_bind_blob(statement, 2, Uid(placement.LocationUid));
            raw.sqlite3_bind_int64(statement, 3, quantity);
            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Produces the 16-byte blob form through Uuid7Storage that both statements bind their batch
    /// and location keys with.
    /// </summary>
    private static byte[] Uid(Guid uid)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);
        return bytes;
    }
}
