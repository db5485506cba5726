/*
 * Persists one machine's access setup progress in a single row keyed id 0, going through
 * DatastoreWriter. Reads run through writer.Read, and Save and Complete submit their work to the
 * writer and wait on it before returning. Save upserts the serialized state and its time without
 * touching completed_at_utc. Complete upserts the completion time without touching the state. So
 * the two may be called in either order, and neither erases the other's column.
 */
using System.Text.Json;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// This computer's progress through the access setup flow: the single <c>access_setup</c> row
/// (<c>id = 0</c>) holding the flow's state as JSON, when it was last saved and when the flow was
/// completed. It never leaves this machine. With no row the flow starts from its first page.
/// </summary>
public sealed class SqliteAccessSetupStore : IAccessSetupStore
{
    /// <summary>
    /// Uses General defaults, so property names are written and matched case-sensitively as
    /// declared; Save and Read share these options so the JSON round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General);

    private readonly DatastoreWriter writer;

    /// <summary>The store writing through <paramref name="writer"/>.</summary>
    public SqliteAccessSetupStore(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public StoredAccessSetup Read() =>
        writer.Read(connection => CatalogRead.One(
            connection,
            "SELECT state_json, updated_at_utc, completed_at_utc FROM access_setup WHERE id = 0;",
            bind: null,
            statement => new StoredAccessSetup(
                JsonSerializer.Deserialize<AccessSetupState>(
                    raw.sqlite3_column_text(statement, 0).utf8_to_string() ?? "{}", Json) ?? AccessSetupState.Start,
                SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 1)),
                raw.sqlite3_column_type(statement, 2) == raw.SQLITE_NULL
                    ? null
                    : SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 2)))))
        ?? new StoredAccessSetup(AccessSetupState.Start, DateTimeOffset.UnixEpoch, null);

    /// <inheritdoc />
    public void Save(AccessSetupState state, DateTimeOffset atUtc)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Serialized before submitting, so a state that cannot be serialized throws here on the
        // caller's thread and nothing is queued.
        var text = JsonSerializer.Serialize(state, Json);
        writer.Submit(connection => SecurityRowStamp.Execute(
                connection,
                """
                INSERT INTO access_setup (id, state_json, updated_at_utc, completed_at_utc)
                VALUES (0, ?1, ?2, NULL)
                ON CONFLICT (id) DO UPDATE SET state_json = excluded.state_json, updated_at_utc = excluded.updated_at_utc;
                """,
                statement =>
                {
                    // With no row yet, the insert creates it with completed_at_utc NULL; on
                    // conflict only state and time are replaced, so a flow already completed stays
                    // completed.
                    raw.sqlite3_bind_text(statement, 1, text);
                    // Times are stored as microseconds, the unit Read turns back into a
                    // DateTimeOffset with SecurityRowStamp.FromMicroseconds.
                    raw.sqlite3_bind_int64(statement, 2, SecurityRowStamp.ToMicroseconds(atUtc));
                }))
            .GetAwaiter()
            .GetResult();
    }

    /// <inheritdoc />
    public void Complete(DateTimeOffset atUtc) =>
        writer.Submit(connection => SecurityRowStamp.Execute(
                connection,
                """
                INSERT INTO access_setup (id, state_json, updated_at_utc, completed_at_utc)
                VALUES (0, '{}', ?1, ?1)
                ON CONFLICT (id) DO UPDATE SET completed_at_utc = excluded.completed_at_utc, updated_at_utc = excluded.updated_at_utc;
                """,
                statement => raw.sqlite3_bind_int64(statement, 1, SecurityRowStamp.ToMicroseconds(atUtc))))
            .GetAwaiter()
            .GetResult();
}
