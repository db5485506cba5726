/*
 * Persists setting values in the setting_value table, one row per definition id, scope type and
 * scope uid. Reads go through the DatastoreWriter's Read callback. Writes go through Submit and
 * are awaited synchronously, so callers block until the work has run. Every upsert and tombstone
 * is stamped with the device ordinal and time from one SecurityRowStamp shared by the instance. A
 * delete removes the row and writes its tombstone in one transaction, and ReadAll hides rows with
 * undeclared definitions, which UndeclaredDefinitionIds lists instead.
 */
using System.Security.Cryptography;
using SQLitePCL;
using TalroVia.Application.Settings;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>The settings table's row-level access, over the datastore.</summary>
/// <remarks>
/// Every write is an INSERT OR UPDATE on the table's primary key; every read is the whole table — kind is
/// stored, so each row decodes independently of the current definition.
/// </remarks>
public sealed class SqliteSettingStore : ISettingStore
{
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Built once in the constructor and shared by Write and Delete: Take supplies the timestamps a
    /// row or tombstone carries, and DeviceOrdinal goes into tombstones.
    /// </summary>
    private readonly SecurityRowStamp stamp;
    /// <summary>
    /// Supplies the id of each tombstone that Delete records.
    /// </summary>
    private readonly TalroVia.Core.Capabilities.IIdGenerator ids;

    public SqliteSettingStore(
        DatastoreWriter writer,
        TalroVia.Core.Capabilities.IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal,
        TalroVia.Core.Capabilities.IIdGenerator ids)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(ids);

        this.writer = writer;
        this.ids = ids;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public IReadOnlyList<StoredSetting> ReadAll() =>
        writer.Read(connection =>
        {
            var rows = new List<StoredSetting>();
            // The statement is finalized in the finally block below, so a decode error partway
            // through the rows still releases it.
            var statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT definition_id, scope_type, scope_uid, kind, value_int, value_text FROM setting_value;");

            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    var definitionId = raw.sqlite3_column_text(statement, 0).utf8_to_string()!;

                    // An undeclared definition comes back anyway — the store is honest — and is excluded
                    // quietly here.
                    var definition = SettingsCatalog.Find(definitionId);
                    if (definition is null)
                    {
                        continue;
                    }

                    var scope = (SettingScope)raw.sqlite3_column_int(statement, 1);
                    var scopeUid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2));
                    // For a text row value_int is NULL, which sqlite3_column_int64 reads as 0.
                    // value_text's NULL is tested by column type, so it stays null rather than
                    // being decoded as text.
                    var value = SettingValue.FromStorage(
                        kind: raw.sqlite3_column_int(statement, 3),
                        number: raw.sqlite3_column_int64(statement, 4),
                        text: raw.sqlite3_column_type(statement, 5) is raw.SQLITE_NULL
                            ? null
                            : raw.sqlite3_column_text(statement, 5).utf8_to_string());

                    // A kind that does not match the declaration is dropped rather than trusted: the
                    // resolver asks typed, and a kind error must fall back to the declared default.
                    if (definition.Accepts(value))
                    {
                        // Only rows whose definition is declared and whose value that definition
                        // accepts reach the caller.
                        rows.Add(new StoredSetting(definitionId, scope, scopeUid, value));
                    }
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            // The cast makes the lambda return IReadOnlyList<StoredSetting>, the type ReadAll
            // returns.
            return (IReadOnlyList<StoredSetting>)rows;
        });

    public void Write(StoredSetting setting)
    {
        ArgumentNullException.ThrowIfNull(setting.DefinitionId);

        // Timestamps are taken here, before the work goes to the writer, and passed in so the row
        // carries exactly these values.
        var timestamps = stamp.Take();
        // Blocks until the writer has run the upsert; GetResult rethrows any exception from that
        // work here.
        writer.Submit(connection => WriteOn(connection, setting, stamp, timestamps)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Upsert used by Write, taking connection, stamp and timestamps as arguments instead of
    /// instance state; it returns true whenever the statement runs without throwing.
    /// </summary>
    internal static bool WriteOn(
        DatastoreConnection connection,
        StoredSetting setting,
        SecurityRowStamp rowStamp,
        DocumentTimestamps timestamps)
    {
        // A conflict on definition id, scope type and scope uid replaces every non-key column, the
        // stamp included, so a row holds only its latest write.
        SecurityRowStamp.Execute(connection, """
            INSERT INTO setting_value (
              definition_id, scope_type, scope_uid, kind, value_int, value_text,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12)
            ON CONFLICT (definition_id, scope_type, scope_uid) DO UPDATE SET
              kind            = excluded.kind,
              value_int       = excluded.value_int,
              value_text      = excluded.value_text,
              device_ordinal  = excluded.device_ordinal,
              occurred_at_utc = excluded.occurred_at_utc,
              sys_clock_utc   = excluded.sys_clock_utc,
              boot_session_id = excluded.boot_session_id,
              mono_ticks      = excluded.mono_ticks,
              time_confidence = excluded.time_confidence;
            """,
        statement =>
        {
            raw.sqlite3_bind_text(statement, 1, setting.DefinitionId);
            raw.sqlite3_bind_int(statement, 2, (int)setting.Scope);
            SecurityRowStamp.BindUid(statement, 3, setting.ScopeUid);
            raw.sqlite3_bind_int(statement, 4, (int)setting.Value.Kind);

            // The number is NULL for a text setting, and 0 or 1 for a bool — never both arms meaningful.
            if (setting.Value.Kind == SettingValueKind.Text)
            {
                raw.sqlite3_bind_null(statement, 5);
            }
            else
            {
                raw.sqlite3_bind_int64(statement, 5, setting.Value.Number);
            }

            // Example: a text setting "abc" stores value_int NULL and value_text 'abc', and a
            // value whose Text is null stores NULL in value_text.
            if (setting.Value.Text is { } text)
            {
                raw.sqlite3_bind_text(statement, 6, text);
            }
            else
            {
                raw.sqlite3_bind_null(statement, 6);
            }

            // Binds the device ordinal and the five time columns to parameters 7 through 12.
            rowStamp.BindDeviceAndTime(statement, 7, timestamps);
        });

        return true;
    }

    public void Delete(SettingKey key)
    {
        ArgumentNullException.ThrowIfNull(key.DefinitionId);

        // The tombstone id and the timestamps are fixed before the work is submitted.
        var tombstone = ids.NewId();
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // The removal and its tombstone are one transaction: a deletion that leaves no mark is a setting
            // that comes back from a peer that never heard of it. Rolled back on any error, so a store that
            // refuses the delete tombstones nothing.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // Deleting a key that has no row affects nothing and does not fail, so a tombstone
                // is still recorded for it.
                SecurityRowStamp.Execute(connection, """
                    DELETE FROM setting_value WHERE definition_id = ?1 AND scope_type = ?2 AND scope_uid = ?3;
                    """,
                statement =>
                {
                    raw.sqlite3_bind_text(statement, 1, key.DefinitionId);
                    raw.sqlite3_bind_int(statement, 2, (int)key.Scope);
                    SecurityRowStamp.BindUid(statement, 3, key.ScopeUid);
                });

                // The tombstone takes the device ordinal from the same stamp as writes, and the
                // occurred time converted to microseconds.
                TalroVia.Persistence.Sync.TombstoneWriter.RecordSetting(
                    connection,
                    tombstone,
                    key.DefinitionId,
                    (int)key.Scope,
                    key.ScopeUid,
                    stamp.DeviceOrdinal,
                    SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc));

                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
#pragma warning disable CA1031 // Cleanup-and-rethrow: roll back on any failure, then rethrow unchanged.
            catch
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
#pragma warning restore CA1031
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Lists the definition ids that ReadAll skips because the catalog does not declare them, each
    /// id once, in the order the query sorts them.
    /// </summary>
    public IReadOnlyList<string> UndeclaredDefinitionIds() =>
        writer.Read(connection =>
        {
            var extras = new List<string>();
            var statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT DISTINCT definition_id FROM setting_value ORDER BY definition_id;");

            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    var definitionId = raw.sqlite3_column_text(statement, 0).utf8_to_string()!;
                    if (!SettingsCatalog.IsDeclared(definitionId))
                    {
                        extras.Add(definitionId);
                    }
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            return (IReadOnlyList<string>)extras;
        });
}
