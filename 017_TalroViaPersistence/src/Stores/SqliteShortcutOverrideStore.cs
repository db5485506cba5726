/*
 * Persists per-role shortcut overrides in shortcut_binding, one row per role, command, key and
 * modifiers. All reads the rows of every role back. Replace swaps one role's whole set inside a
 * single transaction run through the DatastoreWriter, and stamps each inserted row with the device
 * ordinal and time from the instance's SecurityRowStamp.
 */
using SQLitePCL;
using TalroVia.Application.Sales;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>The per-role shortcut overrides, persisted.</summary>
/// <remarks>
/// Rows are departures only: a command whose row is absent is on its default chord for that role, and the
/// registry is never mirrored into here. A role's edit is delete-then-insert of that role's rows inside one
/// transaction, so a half-applied edit cannot be read back as a different keymap.
/// </remarks>
public sealed class SqliteShortcutOverrideStore : IShortcutOverrideStore
{
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Created in the constructor, and Replace takes one set of timestamps from it per call.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteShortcutOverrideStore(
        DatastoreWriter writer,
        TalroVia.Core.Capabilities.IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);

        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public IReadOnlyList<ShortcutOverride> All() =>
        writer.Read(connection =>
        {
            var departures = new List<ShortcutOverride>();
            // Finalized in the finally block, so a failure while reading still releases the
            // statement.
            var statement = SqliteCall.PrepareForRead(
                connection.Handle, "SELECT role_uid, command, key, modifiers FROM shortcut_binding;");

            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    // Nothing is filtered: every row is returned, with its integers cast straight
                    // to SalesCommand, ShortcutKey and ShortcutModifiers.
                    departures.Add(new ShortcutOverride(
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                        (SalesCommand)raw.sqlite3_column_int(statement, 1),
                        new ShortcutChord(
                            (ShortcutKey)raw.sqlite3_column_int(statement, 2),
                            (ShortcutModifiers)raw.sqlite3_column_int(statement, 3))));
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            return (IReadOnlyList<ShortcutOverride>)departures;
        });

    public void Replace(Guid roleUid, IReadOnlyList<ShortcutOverride> departures)
    {
        ArgumentNullException.ThrowIfNull(departures);

        // One Take per call, so every row this Replace inserts carries the same timestamps.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // BEGIN IMMEDIATE takes the write lock before the delete, and COMMIT runs only after
            // every insert has succeeded.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // With an empty list only this delete runs, which leaves the role with no rows and
                // so on its default chords.
                SecurityRowStamp.Execute(connection,
                    "DELETE FROM shortcut_binding WHERE role_uid = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, roleUid));

                foreach (var departure in departures)
                {
                    SecurityRowStamp.Execute(connection, """
                        INSERT INTO shortcut_binding
                          (role_uid, command, key, modifiers,
                           device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id,
                           mono_ticks, time_confidence)
                        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10);
                        """,
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, roleUid);
                        raw.sqlite3_bind_int(statement, 2, (int)departure.Command);
                        raw.sqlite3_bind_int(statement, 3, (int)departure.Chord.Key);
                        raw.sqlite3_bind_int(statement, 4, (int)departure.Chord.Modifiers);
                        stamp.BindDeviceAndTime(statement, 5, timestamps);
                    });
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
#pragma warning disable CA1031 // Cleanup-and-rethrow: roll back on any failure, then rethrow unchanged.
            catch
            {
                // A failed insert also undoes the delete, so the role keeps its previous rows, and
                // the exception is rethrown through GetResult to the caller.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
#pragma warning restore CA1031
        }).GetAwaiter().GetResult();
    }
}
