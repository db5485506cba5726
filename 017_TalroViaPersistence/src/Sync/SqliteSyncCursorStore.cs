using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The per-peer cursor table. Advanced inside the apply
/// transaction, after rows and co-writes, so the cursor names truly
/// applied data and redelivery is a no-op.
/// </summary>
[EditionFeature(Feature.MultiDeviceSync)]
public sealed class SqliteSyncCursorStore : ISyncCursorStore
{
    private const string ReadSql =
        "SELECT through_seq FROM sync_cursor\n" +
        "WHERE peer_device_ordinal = ?1 AND peer_install_epoch = ?2 AND direction = ?3;";

    // Forward-only: SET here only when the new seq is greater than the
    // stored one. Duplicate or stale advances are no-ops (idempotent).
    private const string UpsertSql =
        "INSERT INTO sync_cursor (peer_device_ordinal, peer_install_epoch, direction, through_seq, updated_at_utc)\n" +
        "VALUES (?1, ?2, ?3, ?4, ?5)\n" +
        "ON CONFLICT (peer_device_ordinal, peer_install_epoch, direction) DO UPDATE SET\n" +
        "  through_seq = excluded.through_seq,\n" +
        "  updated_at_utc = excluded.updated_at_utc\n" +
        "WHERE excluded.through_seq > sync_cursor.through_seq;";

    private readonly DatastoreConnection connection;

    /// <summary>Builds the cursor store over the apply path's connection.</summary>
    public SqliteSyncCursorStore(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <inheritdoc />
    public OplogCoordinate Read(int peerDeviceOrdinal, long peerInstallEpoch, SyncDirection direction)
    {
        // Ordinals and epochs start at 1; zero or less is a caller error, not simply a missing
        // cursor.
        ArgumentOutOfRangeException.ThrowIfLessThan(peerDeviceOrdinal, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(peerInstallEpoch, 1);

        sqlite3_stmt select = SqliteCall.PrepareForRead(connection.Handle, ReadSql);
        try
        {
            raw.sqlite3_bind_int(select, 1, peerDeviceOrdinal);
            raw.sqlite3_bind_int64(select, 2, peerInstallEpoch);
            raw.sqlite3_bind_int(select, 3, (int)direction);

            // With no row the result is None rather than seq 0, so "never synced" stays distinct
            // from any real position.
            return SqliteCall.Step(select, connection.Handle)
                ? new OplogCoordinate(peerDeviceOrdinal, peerInstallEpoch, raw.sqlite3_column_int64(select, 0))
                : OplogCoordinate.None;
        }
        finally
        {
            raw.sqlite3_finalize(select);
        }
    }

    /// <inheritdoc />
    public bool Advance(OplogCoordinate through, SyncDirection direction, long atUtc)
    {
        // Advancing to None changes nothing and reports that nothing changed.
        if (!through.IsSome)
        {
            return false;
        }

        sqlite3_stmt upsert = SqliteCall.PrepareForRead(connection.Handle, UpsertSql);
        try
        {
            raw.sqlite3_bind_int(upsert, 1, through.DeviceOrdinal);
            raw.sqlite3_bind_int64(upsert, 2, through.InstallEpoch);
            raw.sqlite3_bind_int(upsert, 3, (int)direction);
            raw.sqlite3_bind_int64(upsert, 4, through.Seq);
            raw.sqlite3_bind_int64(upsert, 5, atUtc);
            SqliteCall.Step(upsert, connection.Handle);

            // No row changed when the stored seq was already >= through.
            return raw.sqlite3_changes(connection.Handle) > 0;
        }
        finally
        {
            raw.sqlite3_finalize(upsert);
        }
    }
}
