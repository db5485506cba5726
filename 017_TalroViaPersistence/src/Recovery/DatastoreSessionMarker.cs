using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// Whether the datastore's process has been running, and whether its last run stopped cleanly. Reads
/// and writes the single <c>datastore_session</c> row and nothing else.
/// </summary>
/// <remarks>
/// <see cref="Read"/> is <c>null</c> only for a datastore no boot has ever opened.
///
/// <para>
/// <see cref="MarkOpen"/> also reports how the <i>previous</i> process ended, read from this table
/// before it is overwritten. Returning that rather than making a second call is deliberate: a separate
/// "what was the state?" read afterwards would return the state this call just wrote, and
/// <c>ShutdownKind.Crashed</c> would be unreachable.
/// </para>
/// </remarks>
public static class DatastoreSessionMarker
{
    /// <summary>
    /// The recorded session state, or <c>null</c> when no boot has ever opened this datastore.
    /// </summary>
    public static DatastoreSession? Read(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        using var statement = SqliteCall.PrepareForRead(connection.Handle, """
            SELECT state, boot_session_id, opened_at_utc, closed_at_utc
            FROM datastore_session WHERE id = 0;
            """);
        if (!SqliteCall.Step(statement, connection.Handle))
        {
            // No row exists until the first MarkOpen, which makes this the first-run signal.
            return null;
        }
        var state = raw.sqlite3_column_int64(statement, 0);
        var boot = Core.Time.BootSessionId.FromBytes(raw.sqlite3_column_blob(statement, 1));
        var openedAt = FromEpochMicroseconds(raw.sqlite3_column_int64(statement, 2));
        // closed_at_utc is NULL while a session is open, and MarkOpen resets it to NULL.
        DateTimeOffset? closedAt = raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL
            ? null
            : FromEpochMicroseconds(raw.sqlite3_column_int64(statement, 3));
        return DatastoreSession.Restore(state, boot, openedAt, closedAt);
    }

    /// <summary>
    /// Records that <paramref name="bootSession"/> is now running, returning how the previous process
    /// ended.
    /// </summary>
    /// <remarks>
    /// <paramref name="openedAtEffectiveUtc"/> is the <i>effective</i> clock supplied by the caller.
    /// </remarks>
    public static ShutdownKind MarkOpen(
        DatastoreConnection connection, Core.Time.BootSessionId bootSession, DateTimeOffset openedAtEffectiveUtc)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (!bootSession.IsSpecified)
        {
            throw new ArgumentException(
                "An unspecified boot session would make every session look like the same session.",
                nameof(bootSession));
        }
        // This must be read before the upsert below. Reading afterwards would return the row this
        // call writes, with state 1, instead of how the previous process ended.
        var previous = Read(connection);
        // The upsert keeps exactly one row, id 0. It also clears closed_at_utc, so a stale close
        // time from the last run cannot survive into this one.
        using (var statement = SqliteCall.PrepareForRead(connection.Handle, """
            INSERT INTO datastore_session (id, state, boot_session_id, opened_at_utc, closed_at_utc)
            VALUES (0, 1, ?1, ?2, NULL)
            ON CONFLICT (id) DO UPDATE SET
              state = 1, boot_session_id = excluded.boot_session_id,
              opened_at_utc = excluded.opened_at_utc, closed_at_utc = NULL;
            """))
        {
            // The boot session is stored as a 16-byte blob, the same width Read passes to
            // BootSessionId.FromBytes.
            var bootBytes = new byte[16];
            bootSession.WriteBytes(bootBytes);
            raw.sqlite3_bind_blob(statement, 1, bootBytes);
            raw.sqlite3_bind_int64(statement, 2, ToEpochMicroseconds(openedAtEffectiveUtc));
            SqliteCall.Step(statement, connection.Handle);
        }
        // A missing row means no boot has ever opened this datastore.
        return previous?.Kind ?? ShutdownKind.FirstRun;
    }

    /// <summary>
    /// Records that the process ended normally.
    /// </summary>
    /// <remarks>
    /// <b>Caller guarantee:</b> call this only once the process is committed to exiting normally from
    /// here — not at the start of a shutdown that you then decide to abandon. Marking a session closed
    /// that did crash hides the crash from the next launch.
    /// </remarks>
    public static void MarkClosed(DatastoreConnection connection, DateTimeOffset closedAtEffectiveUtc)
    {
        ArgumentNullException.ThrowIfNull(connection);
        using var statement = SqliteCall.PrepareForRead(connection.Handle, """
            UPDATE datastore_session SET state = 2, closed_at_utc = ?1
            WHERE id = 0 AND state = 1;
            """);
        raw.sqlite3_bind_int64(statement, 1, ToEpochMicroseconds(closedAtEffectiveUtc));
        SqliteCall.Step(statement, connection.Handle);
        // sqlite3_changes counts rows touched by the last statement on this connection, which is
        // the UPDATE just stepped.
        if (raw.sqlite3_changes(connection.Handle) == 0)
        {
            throw new InvalidOperationException(
                "There is no open datastore_session row to close. Marking one closed regardless would tell the next launch that a session it knows nothing about ended cleanly.");
        }
    }

    /// <summary>
    /// Stored values are microseconds since the Unix epoch, but only millisecond precision is kept,
    /// so the last three digits are always zero. For example, 1,700,000,000,123 ms is stored as
    /// 1,700,000,000,123,000.
    /// </summary>
    private static long ToEpochMicroseconds(DateTimeOffset instant) => instant.ToUnixTimeMilliseconds() * 1000;

    /// <summary>
    /// Integer division drops sub-millisecond digits, so a stored 1,700,000,000,123,456 reads back
    /// as ...123 ms. A value written by ToEpochMicroseconds round-trips exactly.
    /// </summary>
    private static DateTimeOffset FromEpochMicroseconds(long microseconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds(microseconds / 1000);
}
