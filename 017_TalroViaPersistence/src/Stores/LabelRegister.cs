using System.Text.Json;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// One register of the label screens (<c>label_design</c>, <c>label_template</c>,
/// <c>label_stock</c>): a row per uid holding the saved item as JSON, with its revision, save time
/// and the active and default flags beside it. A save presents the revision it read; a row that
/// moved on since is refused as stale, and at most one row holds the default flag.
/// </summary>
internal sealed class LabelRegister
{
    /// <summary>The JSON form the saved items take.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General);

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;
    private readonly string table;

    internal LabelRegister(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal,
        string table)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
        this.table = table;
    }

    /// <summary>Every row, by name.</summary>
    internal IReadOnlyList<LabelRow> All() =>
        writer.Read(connection => CatalogRead.Many(
            connection,
            "SELECT uid, body_json, is_active, is_default, revision, updated_at_utc FROM " + table + " ORDER BY name, uid;",
            bind: null,
            ReadRow));

    /// <summary>The row of <paramref name="uid"/>, or <c>null</c>.</summary>
    internal LabelRow? ByUid(Guid uid) =>
        writer.Read(connection => CatalogRead.One(
            connection,
            "SELECT uid, body_json, is_active, is_default, revision, updated_at_utc FROM " + table + " WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            ReadRow));

    /// <summary>
    /// Inserts the row, or replaces it when its stored revision is <paramref name="revision"/>.
    /// </summary>
    /// <returns>
    /// Whether it was written, and the revision and save time the row now holds (on a stale save,
    /// the stored ones).
    /// </returns>
    internal (bool Written, int Revision, long UpdatedAtUtc) Save(Guid uid, string name, string body, bool isActive,
        bool isDefault, int revision)
    {
        var timestamps = stamp.Take();
        var updatedAt = SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc);
        return writer.Submit(connection =>
        {
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                var stored = CatalogRead.One(
                    connection,
                    "SELECT revision, updated_at_utc FROM " + table + " WHERE uid = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, uid),
                    statement => ((int Revision, long UpdatedAtUtc)?)(raw.sqlite3_column_int(statement, 0),
                        raw.sqlite3_column_int64(statement, 1)));
                if (stored is { } held && held.Revision != revision)
                {
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    return (false, held.Revision, held.UpdatedAtUtc);
                }

                // A new row keeps the revision it arrived with; a replaced one moves on by one.
                var next = stored is null ? Math.Max(1, revision) : revision + 1;
                if (isDefault)
                {
                    SecurityRowStamp.Execute(connection, "UPDATE " + table + " SET is_default = 0 WHERE uid <> ?1 AND is_default = 1;",
                        statement => SecurityRowStamp.BindUid(statement, 1, uid));
                }

                SecurityRowStamp.Execute(
                    connection,
                    "INSERT INTO " + table + """
                     (uid, name, body_json, is_active, is_default, revision, updated_at_utc,
                      device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                    VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13)
                    ON CONFLICT (uid) DO UPDATE SET
                      name = excluded.name, body_json = excluded.body_json, is_active = excluded.is_active,
                      is_default = excluded.is_default, revision = excluded.revision, updated_at_utc = excluded.updated_at_utc,
                      device_ordinal = excluded.device_ordinal, occurred_at_utc = excluded.occurred_at_utc,
                      sys_clock_utc = excluded.sys_clock_utc, boot_session_id = excluded.boot_session_id,
                      mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
                    """,
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, uid);
                        raw.sqlite3_bind_text(statement, 2, name);
                        raw.sqlite3_bind_text(statement, 3, body);
                        raw.sqlite3_bind_int(statement, 4, isActive ? 1 : 0);
                        raw.sqlite3_bind_int(statement, 5, isDefault ? 1 : 0);
                        raw.sqlite3_bind_int(statement, 6, next);
                        raw.sqlite3_bind_int64(statement, 7, updatedAt);
                        stamp.BindDeviceAndTime(statement, 8, timestamps);
                    });
                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return (true, next, updatedAt);
            }
            catch
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    private static LabelRow ReadRow(sqlite3_stmt statement) => new(
        CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
        raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? "{}",
        raw.sqlite3_column_int(statement, 2) == 1,
        raw.sqlite3_column_int(statement, 3) == 1,
        raw.sqlite3_column_int(statement, 4),
        raw.sqlite3_column_int64(statement, 5));
}
