/*
 * Inserts one tombstone row for each recorded deletion through a single parameterised INSERT.
 * Record covers an ordinary business row and leaves the scope columns null. RecordSetting fixes
 * the table to setting_value, uses the definition id as the key and fills both scope columns. Both
 * hand off to Write, which checks its arguments and executes the statement through
 * SecurityRowStamp on the caller's connection.
 */
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The one door for the <c>tombstone</c> business table. A deletion that crosses
/// devices is recorded here.
/// </summary>
public static class TombstoneWriter
{
    private const string Sql = """
        INSERT INTO tombstone (uid, entity_table, entity_key, scope_type, scope_uid,
          device_ordinal, occurred_at_utc)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7);
        """;

    /// <summary>Records a deletion of one business row.</summary>
    public static void Record(
        DatastoreConnection connection,
        Guid uid,
        string entityTable,
        string entityKey,
        int deviceOrdinal,
        long occurredAtUtc)
        => Write(connection, uid, entityTable, entityKey, null, null, deviceOrdinal, occurredAtUtc);

    /// <summary>Records a deletion of one scoped setting override.</summary>
    public static void RecordSetting(
        DatastoreConnection connection,
        Guid uid,
        string definitionId,
        int scopeType,
        Guid scopeUid,
        int deviceOrdinal,
        long occurredAtUtc)
        => Write(connection, uid, "setting_value", definitionId, scopeType, scopeUid, deviceOrdinal, occurredAtUtc);

    private static void Write(
        DatastoreConnection connection,
        Guid uid,
        string entityTable,
        string entityKey,
        int? scopeType,
        Guid? scopeUid,
        int deviceOrdinal,
        long occurredAtUtc)
    {
        // Only the connection, table name and key are checked. The uid, ordinal and timestamp are
        // stored as passed, and no clock is read here.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(entityTable);
        ArgumentException.ThrowIfNullOrWhiteSpace(entityKey);

        SecurityRowStamp.Execute(connection, Sql, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, uid);
            raw.sqlite3_bind_text(statement, 2, entityTable);
            raw.sqlite3_bind_text(statement, 3, entityKey);
            // Scope type and scope uid travel as a pair: both are null for Record and both are set
            // for RecordSetting, so scopeUid has a value whenever scopeType does.
            if (scopeType is null)
            {
                raw.sqlite3_bind_null(statement, 4);
                raw.sqlite3_bind_null(statement, 5);
            }
            else
            {
                raw.sqlite3_bind_int(statement, 4, scopeType.Value);
                SecurityRowStamp.BindUid(statement, 5, scopeUid!.Value);
            }
            raw.sqlite3_bind_int(statement, 6, deviceOrdinal);
            raw.sqlite3_bind_int64(statement, 7, occurredAtUtc);
        });
    }
}
