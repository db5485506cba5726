using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;

using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The outstanding-runs table, against the datastore.
///
/// Persistence rather than held in memory because its whole point is surviving the process that recorded
/// the checkpoint: a memory implementation would be erased by the first restart. A run exists once per
/// (device, epoch) and is removed when it passes its horizon.
/// </summary>
[EditionFeature(Feature.MultiDevice)]
public sealed class SqliteDocumentBackfillStore : IDocumentBackfillStore
{
    /// <summary>
    /// Runs are returned in a fixed peer order, so successive passes visit them the same way.
    /// </summary>
    private const string OutstandingSql = """
        SELECT peer_device_ordinal, peer_install_epoch, from_seq, through_seq, next_seq, attempts
        FROM sync_backfill
        ORDER BY peer_device_ordinal, peer_install_epoch;
        """;

    // The guard on next_seq is what makes this safe to race: two passes reading the same run both computing
    // a successor must not let the slower one move the cursor backwards.
    private const string AdvanceSql = """
        UPDATE sync_backfill
        SET next_seq = ?3, attempts = attempts + 1, updated_at_utc = ?4,
            started_at_utc = CASE WHEN started_at_utc = 0 THEN ?4 ELSE started_at_utc END
        WHERE peer_device_ordinal = ?1 AND peer_install_epoch = ?2 AND next_seq <= ?3;
        """;

    /// <summary>
    /// The delete is keyed by peer alone, matching the rule that there is one run per device and
    /// epoch.
    /// </summary>
    private const string FinishSql = """
        DELETE FROM sync_backfill
        WHERE peer_device_ordinal = ?1 AND peer_install_epoch = ?2;
        """;

    private readonly DatastoreConnection connection;

    public SqliteDocumentBackfillStore(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <inheritdoc />
    public IReadOnlyList<DocumentBackfillRun> Outstanding()
    {
        var results = new List<DocumentBackfillRun>();
        var statement = SqliteCall.PrepareForRead(connection.Handle, OutstandingSql);
        try
        {
            while (SqliteCall.Step(statement, connection.Handle))
            {
                results.Add(new DocumentBackfillRun(
                    raw.sqlite3_column_int(statement, 0),
                    raw.sqlite3_column_int64(statement, 1),
                    raw.sqlite3_column_int64(statement, 2),
                    raw.sqlite3_column_int64(statement, 3),
                    raw.sqlite3_column_int64(statement, 4),
                    raw.sqlite3_column_int(statement, 5)));
            }
        }
        finally { raw.sqlite3_finalize(statement); }
        return results;
    }

    /// <inheritdoc />
    public bool Advance(DocumentBackfillRun run, long nextSeq, long atUtc)
    {
        // A successor past ThroughSeq counts as finishing. For example, with ThroughSeq 100, a
        // nextSeq of 101 removes the run and returns true.
        ArgumentNullException.ThrowIfNull(run);

        // Past the horizon the run is done and removed; a run left alive here would read as outstanding
        // forever.
        if (nextSeq > run.ThroughSeq)
        {
            Finish(run);
            return true;
        }

        var statement = SqliteCall.PrepareForRead(connection.Handle, AdvanceSql);
        try
        {
            raw.sqlite3_bind_int(statement, 1, run.DeviceOrdinal);
            raw.sqlite3_bind_int64(statement, 2, run.InstallEpoch);
            // Because of the next_seq <= ?3 guard, an equal value still matches, bumping attempts
            // and touching the timestamps without moving the cursor.
            raw.sqlite3_bind_int64(statement, 3, nextSeq);
            raw.sqlite3_bind_int64(statement, 4, atUtc);
            // If a lower nextSeq matches no row, it returns false like a successful advance, since
            // the step's row count is not checked.
            SqliteCall.Step(statement, connection.Handle);
        }
        finally { raw.sqlite3_finalize(statement); }
        return false;
    }

    private void Finish(DocumentBackfillRun run)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, FinishSql);
        try
        {
            raw.sqlite3_bind_int(statement, 1, run.DeviceOrdinal);
            raw.sqlite3_bind_int64(statement, 2, run.InstallEpoch);
            SqliteCall.Step(statement, connection.Handle);
        }
        finally { raw.sqlite3_finalize(statement); }
    }
}
