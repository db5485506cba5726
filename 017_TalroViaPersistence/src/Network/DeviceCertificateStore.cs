using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Network;

/// <summary>
/// Reads and writes <c>device_certificate</c> — the certificate each device holds for
/// itself, issued by a branch and stored in the datastore so that it travels and
/// survives.
///
/// <para>This store does not validate. It holds, returns and revokes bytes; whether a
/// certificate is genuine is decided elsewhere, where it is taken and where it is checked.</para>
/// </summary>
[EditionFeature(Feature.LocalNetworking)]
public sealed class DeviceCertificateStore
{
    /// <summary>
    /// The column order here is the order ReadRow reads by index, 0 to 7; adding or moving a column
    /// means changing both.
    /// </summary>
    private const string Columns =
        "device_uid, authority_uid, certificate, serial, issued_at_utc, not_after_utc, " +
        "revoked_at_utc, revoked_reason";

    private readonly DatastoreConnection connection;

    public DeviceCertificateStore(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        this.connection = connection;
    }

    /// <summary>
    /// Returns null when no row exists for the uid, so callers must handle a device that was never
    /// issued a certificate.
    /// </summary>
    public DeviceCertificateRecord Read(Guid deviceUid)
    {
        SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            $"SELECT {Columns} FROM device_certificate WHERE device_uid = ?1;");

        try
        {
            // Uids are bound through the same helper that ReadRow decodes with, so the stored blob
            // form matches on both sides.
            SecurityRowStamp.BindUid(statement, 1, deviceUid);

            return SqliteCall.Step(statement, connection.Handle)
                ? ReadRow(statement)
                : null;
        }
        finally
        {
            // Finalized on every path, including a throw from bind or step, so the prepared
            // statement never outlives the call.
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Stores a certificate, replacing any earlier one for the same device uid, including a
    /// revoked one. A device re-pairing after being revoked is a decision made by the branch;
    /// the store does not refuse it.
    /// </summary>
    public void Issue(DeviceCertificateRecord record, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        // The record is checked here, but its byte arrays are not; they are bound as given.
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);

        // One stamp is taken before the statement, so the insert and the update branch carry the
        // same device and time values.
        SecurityRowStamp stamp = new(clock, confidence, deviceOrdinal);
        DocumentTimestamps stamped = stamp.Take();

        // On conflict the revocation columns are reset to NULL and empty, so reissuing to a
        // revoked device makes it unrevoked again.
        SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            $@"INSERT INTO device_certificate (
  device_uid, authority_uid, certificate, serial, issued_at_utc, not_after_utc,
  revoked_at_utc, revoked_reason,
  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
VALUES (?1, ?2, ?3, ?4, ?5, ?6, NULL, '', ?7, ?8, ?9, ?10, ?11, ?12)
ON CONFLICT(device_uid) DO UPDATE SET
  authority_uid   = excluded.authority_uid,
  certificate     = excluded.certificate,
  serial          = excluded.serial,
  issued_at_utc   = excluded.issued_at_utc,
  not_after_utc   = excluded.not_after_utc,
  revoked_at_utc  = NULL,
  revoked_reason  = '',
  device_ordinal  = excluded.device_ordinal,
  occurred_at_utc = excluded.occurred_at_utc,
  sys_clock_utc   = excluded.sys_clock_utc,
  boot_session_id = excluded.boot_session_id,
  mono_ticks      = excluded.mono_ticks,
  time_confidence = excluded.time_confidence;");

        try
        {
            // Parameters 1 to 6 are the certificate fields; 7 to 12 are filled by
            // BindDeviceAndTime starting at 7, matching the VALUES list.
            SecurityRowStamp.BindUid(statement, 1, record.DeviceUid);
            SecurityRowStamp.BindUid(statement, 2, record.AuthorityUid);
            SQLitePCL.raw.sqlite3_bind_blob(statement, 3, record.Certificate);
            SQLitePCL.raw.sqlite3_bind_blob(statement, 4, record.Serial);
            // Instants are stored as integer microseconds, so any precision below a microsecond is
            // lost on the way in.
            SQLitePCL.raw.sqlite3_bind_int64(statement, 5, SecurityRowStamp.ToMicroseconds(record.IssuedAtUtc));
            SQLitePCL.raw.sqlite3_bind_int64(statement, 6, SecurityRowStamp.ToMicroseconds(record.NotAfterUtc));

            stamp.BindDeviceAndTime(statement, 7, stamped);

            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// <paramref name="reason"/> is the branch operator's stated reason. This store does not
    /// fill it in.
    /// Returns false when the device has no stored certificate or is already revoked.
    /// </summary>
    public bool Revoke(Guid deviceUid, DateTimeOffset revokedAtUtc, string reason)
    {
        // An empty reason is allowed; only null is refused.
        ArgumentNullException.ThrowIfNull(reason);

        // The IS NULL guard keeps the first revocation's time and reason; a second call changes
        // nothing.
        SecurityRowStamp.Execute(
            connection,
            "UPDATE device_certificate SET revoked_at_utc = ?1, revoked_reason = ?2 " +
            "WHERE device_uid = ?3 AND revoked_at_utc IS NULL;",
            statement =>
            {
                SQLitePCL.raw.sqlite3_bind_int64(
                    statement, 1, SecurityRowStamp.ToMicroseconds(revokedAtUtc));
                SQLitePCL.raw.sqlite3_bind_text(statement, 2, reason);
                SecurityRowStamp.BindUid(statement, 3, deviceUid);
            });

        // Read straight after the update on the same handle, so the count reflects this statement:
        // 0 for an unknown or already revoked device, 1 otherwise.
        return SQLitePCL.raw.sqlite3_changes(connection.Handle) > 0;
    }

    /// <summary>
    /// Column indexes follow the Columns constant; revoked_at_utc is the only nullable one and is
    /// read through its own helper.
    /// </summary>
    private static DeviceCertificateRecord ReadRow(SQLitePCL.sqlite3_stmt statement) =>
        new(
            deviceUid: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
            authorityUid: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 1)),
            certificate: SQLitePCL.raw.sqlite3_column_blob(statement, 2).ToArray(),
            serial: SQLitePCL.raw.sqlite3_column_blob(statement, 3).ToArray(),
            issuedAtUtc: SecurityRowStamp.FromMicroseconds(SQLitePCL.raw.sqlite3_column_int64(statement, 4)),
            notAfterUtc: SecurityRowStamp.FromMicroseconds(SQLitePCL.raw.sqlite3_column_int64(statement, 5)),
            revokedAtUtc: SecurityRowStamp.ReadNullableInstant(statement, 6),
            revokedReason: SQLitePCL.raw.sqlite3_column_text(statement, 7).utf8_to_string());
}
