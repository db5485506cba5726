/*
 * Reads role history out of the audit table and resolves the names of the people and registers it
 * mentions. Each query runs inside the writer's Read callback. The two history queries return rows
 * newest first, and Row maps each one, decoding the stored before and after values through Value
 * and the optional ids through NullableUid. The name lookups read their whole table and keep only
 * the ids that were asked for. Apart from the injected writer, no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>The read adapter beneath the role history views.</summary>
/// <remarks>
/// The history itself is read from the audit log. The names of the people and computers it mentions
/// are resolved in a batch rather than per row.
/// </remarks>
[EditionFeature(Feature.StaffRoles)]
public sealed class SqliteRoleHistorySource(DatastoreWriter writer) : IRoleHistorySource
{
    /// <summary>
    /// Row reads these by position: 0 time, 1 actor, 2 action, 3 register, 4 and 5 the before and
    /// after values, 6 the entity. Reordering the list means changing those indexes too.
    /// </summary>
    private const string Columns =
        "occurred_at_utc, actor_uid, action, register_uid, "
        + "before_value, after_value, entity_uid";

    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    public IReadOnlyList<RoleAuditRow> PermissionChanges(Guid roleUid, int limit)
    {
        // seq DESC orders entries that share an occurred_at_utc, so the order stays stable under
        // LIMIT. In SQLite a negative LIMIT means no upper bound.
        const string sql =
            $"SELECT {Columns}\nFROM audit\n"
            + "WHERE entity_type = ?1 AND entity_uid = ?2 AND action = ?3\n"
            + "ORDER BY occurred_at_utc DESC, seq DESC\n"
            + "LIMIT ?4;";
        return writer.Read(connection => CatalogRead.Many(
            connection,
            sql,
            bind: statement =>
            {
                sqlite3_bind_int(statement, 1, (int)AuditEntityType.Role);
                SecurityRowStamp.BindUid(statement, 2, roleUid);
                sqlite3_bind_int(statement, 3, (int)AuditAction.PermissionChanged);
                sqlite3_bind_int(statement, 4, limit);
            },
            Row));
    }

    public IReadOnlyList<RoleAuditRow> Assignments(string roleName, int limit)
    {
        ArgumentNullException.ThrowIfNull(roleName);

        // ?3 appears twice, so one bind matches users whose role changed either into or out of
        // this role.
        const string sql =
            $"SELECT {Columns}\nFROM audit\n"
            + "WHERE action = ?1 AND entity_type = ?2 "
            + "AND (after_value = ?3 OR before_value = ?3)\n"
            + "ORDER BY occurred_at_utc DESC, seq DESC\n"
            + "LIMIT ?4;";
        // The name is compared in its encoded storage form, so the match is exact blob equality
        // with the stored audit value, not a text comparison. It is encoded once, outside the read
        // callback.
        byte[] stored = AuditValue.FromText(roleName).ToStorage();
        return writer.Read(connection => CatalogRead.Many(
            connection,
            sql,
            bind: statement =>
            {
                sqlite3_bind_int(statement, 1, (int)AuditAction.RoleChanged);
                sqlite3_bind_int(statement, 2, (int)AuditEntityType.User);
                sqlite3_bind_blob(statement, 3, stored);
                sqlite3_bind_int(statement, 4, limit);
            },
            Row));
    }

    public IReadOnlyDictionary<Guid, string> PeopleNames(IReadOnlyCollection<Guid> people)
    {
        ArgumentNullException.ThrowIfNull(people);
        // An empty request returns an empty map without touching the database.
        if (people.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        // The whole table is read and filtered here in memory. Requested ids with no matching row
        // are left out of the result rather than mapped to a placeholder.
        var wanted = people.ToHashSet();
        const string sql = "SELECT uid, display_name, full_name, display_username, username FROM app_user;";
        return writer
            .Read(connection => CatalogRead.Many(
                connection,
                sql,
                bind: null,
                statement =>
                {
                    string display = Text(statement, 1);
                    string full = Text(statement, 2);
                    string login = Text(statement, 3);
                    // The name falls back from display name to full name, then display username,
                    // then username. NULL columns read as empty, so a display of NULL and a full
                    // of "Ana" gives "Ana".
                    return (
                        Uid: Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
                        Name: display.Length > 0 ? display
                            : full.Length > 0 ? full
                            : login.Length > 0 ? login
                            : Text(statement, 4));
                }))
            .Where(person => wanted.Contains(person.Uid))
            .ToDictionary(person => person.Uid, person => person.Name);
    }

    public IReadOnlyDictionary<Guid, string> ComputerNames(IReadOnlyCollection<Guid> registers)
    {
        ArgumentNullException.ThrowIfNull(registers);
        if (registers.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        var wanted = registers.ToHashSet();
        const string sql = "SELECT uid, name FROM register;";
        return writer
            .Read(connection => CatalogRead.Many(
                connection,
                sql,
                bind: null,
                statement => (
                    Uid: Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
                    Name: Text(statement, 1))))
            .Where(computer => wanted.Contains(computer.Uid))
            .ToDictionary(computer => computer.Uid, computer => computer.Name);
    }

    /// <summary>
    /// Column 1 is read as a required id. Columns 3 and 6 may be NULL and become null Guids.
    /// </summary>
    private static RoleAuditRow Row(sqlite3_stmt statement)
    {
        (AuditValueKind before, string beforeText) = Value(statement, 4);
        (AuditValueKind after, string afterText) = Value(statement, 5);
        return new RoleAuditRow(
            SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 0)),
            Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
            (AuditAction)sqlite3_column_int(statement, 2),
            NullableUid(statement, 3),
            before,
            beforeText,
            after,
            afterText,
            NullableUid(statement, 6));
    }

    /// <summary>
    /// Stored values carry a one-byte kind tag before their payload. Only the Text kind has a UTF-8
    /// payload to decode. For example, a blob of the Text tag followed by the bytes of "ab" yields
    /// (Text, "ab").
    /// </summary>
    private static (AuditValueKind Kind, string Text) Value(sqlite3_stmt statement, int index)
    {
        if (sqlite3_column_type(statement, index) == raw.SQLITE_NULL)
        {
            return (AuditValueKind.Absent, string.Empty);
        }

        ReadOnlySpan<byte> bytes = sqlite3_column_blob(statement, index);
        // A present but zero-length blob has no tag byte, so it is treated like NULL.
        if (bytes.Length == 0)
        {
            return (AuditValueKind.Absent, string.Empty);
        }

        var kind = (AuditValueKind)bytes[0];
        return kind == AuditValueKind.Text
            ? (kind, System.Text.Encoding.UTF8.GetString(bytes[1..]))
            : (kind, string.Empty);
    }

    private static Guid? NullableUid(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? null
            : Uuid7Storage.FromBytes(sqlite3_column_blob(statement, index));

    /// <summary>
    /// NULL reads as an empty string, which lets callers test for a value with Length alone.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) != raw.SQLITE_NULL
            ? sqlite3_column_text(statement, index).utf8_to_string()
            : string.Empty;
}
