/*
 * Stores one linked platform account in a single evdevel_account_link row with id 0 and overwrites
 * it on each write. Each write also records the device ordinal and time columns produced by a
 * SecurityRowStamp. That stamp is built from the clock, the time-confidence callback and the
 * device ordinal given to the constructor. Both reads and writes are submitted to the writer as
 * tasks.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The datastore-owned singleton link to the platform identity.
/// </summary>
public sealed class SqliteEvdeVelAccountLinkStore(
    DatastoreWriter writer,
    IClock clock,
    Func<TimeConfidence> confidence,
    int deviceOrdinal) : IEvdeVelAccountLinkStore
{
    /// <summary>
    /// The null check sits here because the primary-constructor parameter itself is not validated.
    /// </summary>
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));
    /// <summary>
    /// One stamp per store instance, used by every write.
    /// </summary>
    private readonly SecurityRowStamp stamp = new(clock, confidence, deviceOrdinal);

    public Task<StoredAccountLink?> ReadAsync(CancellationToken cancellationToken = default) =>
        writer.Submit(Read, cancellationToken);

    public Task WriteAsync(StoredAccountLink link, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(link);
        // Timestamps are taken when WriteAsync is called, before the work is queued. They
        // therefore reflect the request time, not when the writer runs the statement.
        var timestamps = stamp.Take();
        // Every column is replaced on conflict, so a write fully supersedes the previous link.
        return writer.Submit(connection => SecurityRowStamp.Execute(
            connection,
            "INSERT INTO evdevel_account_link (\n" +
            "  id, google_sub, email, email_verified_at, display_name,\n" +
            "  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)\n" +
            "VALUES (0, ?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10)\n" +
            "ON CONFLICT (id) DO UPDATE SET\n" +
            "  google_sub = excluded.google_sub,\n" +
            "  email = excluded.email,\n" +
            "  email_verified_at = excluded.email_verified_at,\n" +
            "  display_name = excluded.display_name,\n" +
            "  device_ordinal = excluded.device_ordinal,\n" +
            "  occurred_at_utc = excluded.occurred_at_utc,\n" +
            "  sys_clock_utc = excluded.sys_clock_utc,\n" +
            "  boot_session_id = excluded.boot_session_id,\n" +
            "  mono_ticks = excluded.mono_ticks,\n" +
            "  time_confidence = excluded.time_confidence;",
            statement =>
            {
                raw.sqlite3_bind_text(statement, 1, link.Subject);
                raw.sqlite3_bind_text(statement, 2, link.Email);
                // The verification time is stored as an integer count of microseconds and
                // converted back by FromMicroseconds on read.
                raw.sqlite3_bind_int64(statement, 3, SecurityRowStamp.ToMicroseconds(link.EmailVerifiedAtEffectiveUtc));
                raw.sqlite3_bind_text(statement, 4, link.DisplayName);
                // Starts at index 5, the device_ordinal placeholder. The stamp placeholders
                // through ?10 follow it in the SQL.
                stamp.BindDeviceAndTime(statement, 5, timestamps);
            }), cancellationToken);
    }

    private static StoredAccountLink? Read(DatastoreConnection connection)
    {
        var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT google_sub, email, email_verified_at, display_name\n" +
            "FROM evdevel_account_link WHERE id = 0;");
        try
        {
            // Only the four account columns are read back; the stamp columns are written but not
            // returned. A missing row yields null.
            return SqliteCall.Step(statement, connection.Handle)
                ? new StoredAccountLink
                {
                    Subject = raw.sqlite3_column_text(statement, 0).utf8_to_string(),
                    Email = raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                    EmailVerifiedAtEffectiveUtc = SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 2)),
                    DisplayName = raw.sqlite3_column_text(statement, 3).utf8_to_string(),
                }
                : null;
        }
        finally { raw.sqlite3_finalize(statement); }
    }
}
