/*
 * Records sync incidents as rows in the sync_incident table and answers whether a matching
 * incident already exists. Record inserts one row per call, with a freshly generated uid and a
 * null acknowledgement time. AlreadyRecorded looks for any row with the same reason, peer and
 * entity.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The sync-incident table writer. One insert per
/// detection event. Gated by <see cref="Feature.MultiDeviceSync"/>: the
/// Retail base build has no sync edition, hence no incident table and
/// no incident writer.
/// </summary>
[EditionFeature(Feature.MultiDeviceSync)]
public sealed class SqliteSyncIncidentLog : ISyncIncidentLog
{
    /// <summary>
    /// acknowledged_at_utc is inserted as NULL, which is what makes a new incident appear in the
    /// unacknowledged review query.
    /// </summary>
    private const string InsertSql =
        "INSERT INTO sync_incident\n" +
        "  (uid, kind, peer_device_ordinal, reason_code, entity_uid, detected_at_utc, acknowledged_at_utc)\n" +
        "VALUES (?1, ?2, ?3, ?4, ?5, ?6, NULL);";

    /// <summary>
    /// Matches on reason, peer and entity only, ignoring kind and time. LIMIT 1 stops at the first
    /// hit, since only existence is returned.
    /// </summary>
    private const string ExistsSql =
        "SELECT 1 FROM sync_incident\n" +
        "WHERE reason_code = ?1 AND peer_device_ordinal = ?2 AND entity_uid = ?3\n" +
        "LIMIT 1;";

    private readonly DatastoreConnection connection;
    private readonly IIdGenerator ids;

    /// <summary>Builds the log over the apply path's connection.</summary>
    public SqliteSyncIncidentLog(DatastoreConnection connection, IIdGenerator ids)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(ids);
        this.connection = connection;
        this.ids = ids;
    }

    /// <inheritdoc />
    public bool AlreadyRecorded(
        SyncIncidentReason reason,
        int peerDeviceOrdinal,
        Guid entityUid)
    {
        sqlite3_stmt existing = SqliteCall.PrepareForRead(connection.Handle, ExistsSql);
        try
        {
            raw.sqlite3_bind_int(existing, 1, (int)reason);
            raw.sqlite3_bind_int(existing, 2, peerDeviceOrdinal);

            // The entity uid is written in the same 16-byte layout that Record uses, so the blob
            // comparison matches stored rows. Rows recorded without an entity hold NULL and never
            // match the equality test.
            byte[] entityBytes = new byte[16];
            Uuid7Storage.WriteBytes(entityUid, entityBytes);
            raw.sqlite3_bind_blob(existing, 3, entityBytes);

            return SqliteCall.Step(existing, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(existing);
        }
    }

    /// <inheritdoc />
    public Guid Record(SyncIncident incident)
    {
        ArgumentNullException.ThrowIfNull(incident);

        // The incident uid comes from the injected generator rather than from the incident, and it
        // is returned so the caller can refer to the new row.
        Guid incidentUid = ids.NewId();

        sqlite3_stmt insert = SqliteCall.PrepareForRead(connection.Handle, InsertSql);
        try
        {
            byte[] uidBytes = new byte[16];
            Uuid7Storage.WriteBytes(incidentUid, uidBytes);
            raw.sqlite3_bind_blob(insert, 1, uidBytes);
            raw.sqlite3_bind_int(insert, 2, (int)incident.Kind);
            raw.sqlite3_bind_int(insert, 3, incident.PeerDeviceOrdinal);
            raw.sqlite3_bind_int(insert, 4, (int)incident.Reason);

            // An incident without an entity is stored with a NULL entity_uid.
            if (incident.EntityUid is { } entity)
            {
                byte[] entityBytes = new byte[16];
                Uuid7Storage.WriteBytes(entity, entityBytes);
                raw.sqlite3_bind_blob(insert, 5, entityBytes);
            }
            else
            {
                raw.sqlite3_bind_null(insert, 5);
            }

            raw.sqlite3_bind_int64(insert, 6, incident.DetectedAtUtc);

            SqliteCall.Step(insert, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(insert);
        }

        return incidentUid;
    }
}
