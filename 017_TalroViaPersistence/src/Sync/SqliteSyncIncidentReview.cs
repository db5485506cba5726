/*
 * Lists up to a given number of unacknowledged sync incidents, newest detection first, as
 * SyncIncidentRow values. The query runs through the writer's Read call, which hands a connection
 * to the static Read method; that method steps the statement and maps each row.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Reads unacknowledged incidents for the Settings review (ST surface 30).
/// Newest first: older incidents have usually already self-healed on the
/// next clean exchange, so the freshest detection is the one a
/// Security-permitted staff member needs to see.
/// </summary>
[EditionFeature(Feature.MultiDeviceSync)]
public sealed class SqliteSyncIncidentReview : ISyncIncidentReview
{
    /// <summary>
    /// uid DESC breaks ties between incidents detected at the same time, so the order stays the
    /// same from one call to the next.
    /// </summary>
    private const string ReadSql =
        "SELECT uid, kind, peer_device_ordinal, reason_code, entity_uid, detected_at_utc\n" +
        "FROM sync_incident\n" +
        "WHERE acknowledged_at_utc IS NULL\n" +
        "ORDER BY detected_at_utc DESC, uid DESC\n" +
        "LIMIT ?1;";

    private readonly DatastoreWriter writer;

    /// <summary>Builds the reader over the desktop's writer.</summary>
    public SqliteSyncIncidentReview(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public IReadOnlyList<SyncIncidentRow> Unacknowledged(int limit)
    {
        // A limit below one throws rather than returning an empty list.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        return writer.Read(connection => Read(connection, limit));
    }

    private static List<SyncIncidentRow> Read(DatastoreConnection connection, int limit)
    {
        List<SyncIncidentRow> rows = [];
        sqlite3_stmt select = SqliteCall.PrepareForRead(connection.Handle, ReadSql);
        try
        {
            raw.sqlite3_bind_int(select, 1, limit);

            while (SqliteCall.Step(select, connection.Handle))
            {
                Guid uid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(select, 0));
                // Columns are read out of select order to match the row constructor, which takes
                // reason before peer. The enums are cast straight from the stored integers.
                SyncIncidentKind kind = (SyncIncidentKind)raw.sqlite3_column_int(select, 1);
                SyncIncidentReason reason = (SyncIncidentReason)raw.sqlite3_column_int(select, 3);
                int peer = raw.sqlite3_column_int(select, 2);

                // entity_uid is checked for NULL by its column type first, because incidents can
                // be recorded without an entity.
                Guid? entity = raw.sqlite3_column_type(select, 4) != raw.SQLITE_NULL
                    ? Uuid7Storage.FromBytes(raw.sqlite3_column_blob(select, 4))
                    : null;

                long detectedAtUtc = raw.sqlite3_column_int64(select, 5);

                rows.Add(new SyncIncidentRow(uid, kind, reason, peer, entity, detectedAtUtc));
            }
        }
        finally
        {
            raw.sqlite3_finalize(select);
        }

        return rows;
    }
}
