using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Identity;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The operations held back until something they depend on has applied, kept in <c>sync_deferred</c>.
///
/// A table rather than memory because the block it creates can outlive any one run: a process that held
/// this in RAM would lose it the moment it stopped.
/// </summary>
[EditionFeature(Feature.MultiDevice)]
public sealed class SqliteDeferralStore
{
    /// <summary>
    /// On conflict only attempts and awaiting_seq change, so the original capture fields and
    /// deferred_at_utc keep their first values.
    /// </summary>
    private const string DeferSql = """
        INSERT INTO sync_deferred
          (device_ordinal, install_epoch, seq, entity_kind, entity_uid, hlc_micros,
           hlc_counter, operation_key, occurred_at_utc, awaiting_seq, attempts, deferred_at_utc)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, 0, ?11)
        ON CONFLICT (device_ordinal, install_epoch, seq) DO UPDATE SET
          attempts = attempts + 1,
          awaiting_seq = excluded.awaiting_seq;
        """;

    /// <summary>
    /// The seq &gt; ?3 condition is strict, so the seq passed in is itself excluded. ORDER BY seq
    /// returns the held operations oldest first within the epoch.
    /// </summary>
    private const string ReadSql = """
        SELECT seq, entity_kind, entity_uid, hlc_micros, hlc_counter, operation_key, occurred_at_utc
        FROM sync_deferred
        WHERE device_ordinal = ?1 AND install_epoch = ?2 AND seq > ?3
        ORDER BY seq;
        """;

    private const string ReleaseSql = """
        DELETE FROM sync_deferred
        WHERE device_ordinal = ?1 AND install_epoch = ?2 AND seq = ?3;
        """;

    private readonly DatastoreConnection connection;

    public SqliteDeferralStore(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <summary>
    /// Holds an operation until the missing key applies.
    ///
    /// For a row already held the count is incremented rather than overwritten: how many passes have tried
    /// it is the attempt-cap's whole evidence, and resetting it here would let a row that never becomes
    /// applicable be retried without bound.
    /// </summary>
    public void Defer(ReplicationOperation operation, long awaitingSeq, long atUtc)
    {
        // Seq values start at 1, so an awaiting seq below 1 could never be satisfied and would
        // hold the row forever.
        ArgumentOutOfRangeException.ThrowIfLessThan(awaitingSeq, 1);

        var statement = SqliteCall.PrepareForRead(connection.Handle, DeferSql);
        try
        {
            raw.sqlite3_bind_int(statement, 1, operation.Coordinate.DeviceOrdinal);
            raw.sqlite3_bind_int64(statement, 2, operation.Coordinate.InstallEpoch);
            raw.sqlite3_bind_int64(statement, 3, operation.Coordinate.Seq);
            raw.sqlite3_bind_int(statement, 4, (int)operation.Kind);
            // Uids are stored as 16-byte blobs in Uuid7Storage layout, and ReadAfter reads them
            // back through the same type.
            Bind(statement, 5, operation.EntityUid);
            raw.sqlite3_bind_int64(statement, 6, operation.Stamp.Micros);
            raw.sqlite3_bind_int(statement, 7, operation.Stamp.Counter);
            // The operation key is stored as a uid blob too, and is restored with
            // OperationKey.FromStoredValue.
            Bind(statement, 8, operation.Key.Value);
            raw.sqlite3_bind_int64(statement, 9, operation.OccurredAtUtc);
            raw.sqlite3_bind_int64(statement, 10, awaitingSeq);
            raw.sqlite3_bind_int64(statement, 11, atUtc);
            SqliteCall.Step(statement, connection.Handle);
        }
        finally { raw.sqlite3_finalize(statement); }
    }

    /// <summary>
    /// Everything held for an epoch past the given seq, oldest first.
    /// </summary>
    public IReadOnlyList<ReplicationOperation> ReadAfter(int deviceOrdinal, long installEpoch, long afterSeq)
    {
        var results = new List<ReplicationOperation>();
        var statement = SqliteCall.PrepareForRead(connection.Handle, ReadSql);
        try
        {
            raw.sqlite3_bind_int(statement, 1, deviceOrdinal);
            raw.sqlite3_bind_int64(statement, 2, installEpoch);
            raw.sqlite3_bind_int64(statement, 3, afterSeq);

            while (SqliteCall.Step(statement, connection.Handle))
            {
                results.Add(new ReplicationOperation(
                    new OplogCoordinate(deviceOrdinal, installEpoch, raw.sqlite3_column_int64(statement, 0)),
                    (OplogEntityKind)raw.sqlite3_column_int(statement, 1),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)),
                    new HybridLogicalTimestamp(raw.sqlite3_column_int64(statement, 3), raw.sqlite3_column_int(statement, 4)),
                    OperationKey.FromStoredValue(Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 5))),
                    raw.sqlite3_column_int64(statement, 6)));
            }
        }
        finally { raw.sqlite3_finalize(statement); }
        return results;
    }

    /// <summary>
    /// Removes a held operation once a pass applied it.
    /// </summary>
    public void Release(OplogCoordinate coordinate)
    {
        // Deleting a coordinate that is not held affects no rows and raises no error.
        var statement = SqliteCall.PrepareForRead(connection.Handle, ReleaseSql);
        try
        {
            raw.sqlite3_bind_int(statement, 1, coordinate.DeviceOrdinal);
            raw.sqlite3_bind_int64(statement, 2, coordinate.InstallEpoch);
            raw.sqlite3_bind_int64(statement, 3, coordinate.Seq);
            SqliteCall.Step(statement, connection.Handle);
        }
        finally { raw.sqlite3_finalize(statement); }
    }

    private static void Bind(sqlite3_stmt statement, int index, Guid uid)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);
        raw.sqlite3_bind_blob(statement, index, bytes);
    }
}
