/*
 * Stores roles and their permission grants in SQLite through a DatastoreWriter, with reads run
 * through its Read and writes through its Submit. Each role lookup reads role rows with a
 * statement that is finalised first, then fills each role's Permissions from role_permission in a
 * separate query, so the two reads never overlap. Inserts stamp role rows with device and time
 * provenance from a SecurityRowStamp. Adds and updates write the permission rows inside the same
 * submitted work as the role row. Uid lists are queried in batches of Chunk using numbered
 * placeholders, a helper the user-role store also calls.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The role catalogue. A role's permission rows are written in the same submitted unit of work as
/// the role row itself, so a grant and its membership never commit apart. A stored permission the
/// catalogue does not declare is reported here and never read back into a role.
/// </summary>
public sealed class SqliteRoleStore : IRoleStore
{
    /// <summary>
    /// Order matters because ReadRole reads these columns by position, from 0 for uid through 6 for
    /// is_archived, so reordering them shifts every field it fills.
    /// </summary>
    private const string Columns = "uid, name, display_name, description, colour, is_system, is_archived";

    // Keeps every IN list well below SQLite's statement parameter ceiling.
    private const int Chunk = 500;

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Built once from the clock, confidence callback and device ordinal given to the constructor,
    /// and used for provenance when a role row is inserted.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    /// <summary>The query placeholder list across the given range of a running parameter index.</summary>
    internal static string Placeholders(int first, int count) =>
        string.Join(", ", Enumerable.Range(first, count).Select(index => FormattableString.Invariant($"?{index}")));

    public SqliteRoleStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public Role? Find(Guid uid)
    {
        // ReadOne finalises its statement before returning, so the permission query runs
        // afterwards. A uid with no row yields null without any permission read.
        return writer.Read(connection => ReadOne(
            connection,
            FormattableString.Invariant($"SELECT {Columns} FROM role WHERE uid = ?1;"),
            statement => SecurityRowStamp.BindUid(statement, 1, uid)) is { } role
            ? role with { Permissions = ReadPermissions(connection, role.Uid) }
            : null);
    }

    public IReadOnlyDictionary<Guid, Role> FindMany(IReadOnlyCollection<Guid> uids)
    {
        ArgumentNullException.ThrowIfNull(uids);
        // Duplicates are removed so each uid is bound once. An empty request returns an empty map
        // without opening a read.
        var wanted = uids.Distinct().ToArray();
        if (wanted.Length == 0) return new Dictionary<Guid, Role>();

        return writer.Read(connection =>
        {
            var found = new Dictionary<Guid, Role>();
            foreach (var chunk in wanted.Chunk(Chunk))
            {
                // Placeholders(1, 3) yields "?1, ?2, ?3", so each statement has one slot per uid
                // in its chunk. With 1,200 uids, three statements are prepared, for 500, 500 and
                // 200.
                var statement = SqliteCall.PrepareForRead(
                    connection.Handle,
                    FormattableString.Invariant($"SELECT {Columns} FROM role WHERE uid IN ({Placeholders(1, chunk.Length)});"));
                try
                {
                    // Parameters are numbered from 1 to match the placeholders, so chunk index 0
                    // binds ?1.
                    for (var index = 0; index < chunk.Length; index++) SecurityRowStamp.BindUid(statement, index + 1, chunk[index]);
                    while (SqliteCall.Step(statement, connection.Handle))
                    {
                        var role = ReadRole(statement);
                        // The result is keyed by uid, so a requested uid with no row is simply
                        // absent from the returned map.
                        found[role.Uid] = role;
                    }
                }
                finally
                {
                    _ = raw.sqlite3_finalize(statement);
                }
            }

            // Permissions are filled only after every chunk statement is finalised. The keys are
            // copied to a list first because the loop writes back into the dictionary whose keys
            // it walks.
            foreach (var uid in found.Keys.ToList()) found[uid] = found[uid] with { Permissions = ReadPermissions(connection, uid) };
            return found;
        });
    }

    public Role? FindByName(string normalisedName)
    {
        ArgumentNullException.ThrowIfNull(normalisedName);
        // Matches the stored name column exactly; the caller must pass the already normalised
        // form, since nothing is normalised here.
        return writer.Read(connection => ReadOne(
            connection,
            FormattableString.Invariant($"SELECT {Columns} FROM role WHERE name = ?1;"),
            statement => raw.sqlite3_bind_text(statement, 1, normalisedName)) is { } role
            ? role with { Permissions = ReadPermissions(connection, role.Uid) }
            : null);
    }

    public IReadOnlyList<Role> List()
    {
        // The permission rows are read only after the role statement is finalised, so the two
        // reads never interleave.
        return writer.Read(connection =>
        {
            var roles = new List<Role>();
            var statement = SqliteCall.PrepareForRead(connection.Handle, FormattableString.Invariant($"SELECT {Columns} FROM role ORDER BY name;"));
            try
            {
                while (SqliteCall.Step(statement, connection.Handle)) roles.Add(ReadRole(statement));
            }
            finally
            {
                _ = raw.sqlite3_finalize(statement);
            }

            // Runs one permission query per role after the listing statement is closed, keeping
            // the name order of the first query.
            return (IReadOnlyList<Role>)roles
                .Select(role => role with { Permissions = ReadPermissions(connection, role.Uid) })
                .ToList();
        });
    }

    public void Add(Role role)
    {
        ArgumentNullException.ThrowIfNull(role);
        // Takes one provenance reading before submission and binds it into the columns from ?8
        // onward.
        var timestamps = stamp.Take();
        // Submit returns a task. GetAwaiter().GetResult() blocks the caller until the work
        // completes and surfaces a failure as its own exception rather than an AggregateException.
        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(
                connection,
                // The executed statement carries every provenance column.
                """
                INSERT INTO role (
                  uid, name, display_name, description, colour, is_system, is_archived,
                  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, role.Uid);
                    raw.sqlite3_bind_text(statement, 2, role.NormalisedName);
                    raw.sqlite3_bind_text(statement, 3, role.Name);
                    raw.sqlite3_bind_text(statement, 4, role.Description);
                    raw.sqlite3_bind_text(statement, 5, role.Colour);
                    raw.sqlite3_bind_int(statement, 6, role.IsSystem ? 1 : 0);
                    raw.sqlite3_bind_int(statement, 7, role.IsArchived ? 1 : 0);
                    stamp.BindDeviceAndTime(statement, 8, timestamps);
                });
            WritePermissions(connection, role);
        }).GetAwaiter().GetResult();
    }

    public void Update(Role role)
    {
        ArgumentNullException.ThrowIfNull(role);
        writer.Submit(connection =>
        {
            // Changes only the display name, description, colour and archived flag. The name, the
            // system flag and the provenance columns written by Add keep their stored values.
            SecurityRowStamp.Execute(
                connection,
                """
                UPDATE role
                SET display_name = ?2, description = ?3, colour = ?4, is_archived = ?5
                WHERE uid = ?1;
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, role.Uid);
                    raw.sqlite3_bind_text(statement, 2, role.Name);
                    raw.sqlite3_bind_text(statement, 3, role.Description);
                    raw.sqlite3_bind_text(statement, 4, role.Colour);
                    raw.sqlite3_bind_int(statement, 5, role.IsArchived ? 1 : 0);
                });
            // Permissions are replaced wholesale: every existing row for the role is deleted
            // before the current set is written, so a permission removed from the role leaves no
            // row behind.
            SecurityRowStamp.Execute(connection, "DELETE FROM role_permission WHERE role_uid = ?1;", statement => SecurityRowStamp.BindUid(statement, 1, role.Uid));
            WritePermissions(connection, role);
        }).GetAwaiter().GetResult();
    }

    public int CountHolders(Guid roleUid)
    {
        return writer.Read(connection =>
        {
            var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT count(*) FROM user_role WHERE role_uid = ?1;");
            try
            {
                SecurityRowStamp.BindUid(statement, 1, roleUid);
                // count(*) always produces one row; the 0 fallback covers only a step that yields
                // nothing.
                return SqliteCall.Step(statement, connection.Handle) ? raw.sqlite3_column_int(statement, 0) : 0;
            }
            finally
            {
                _ = raw.sqlite3_finalize(statement);
            }
        });
    }

    public IReadOnlyList<string> UndeclaredPermissionNames()
    {
        return writer.Read(connection =>
        {
            var undeclared = new List<string>();
            // DISTINCT with ORDER BY reports each stored name once, in sorted order, however many
            // roles hold it.
            var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT DISTINCT permission FROM role_permission ORDER BY permission;");
            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    var permission = raw.sqlite3_column_text(statement, 0).utf8_to_string();
                    // Each name is checked against PermissionCatalog in memory, and only names it
                    // does not declare are collected.
                    if (!PermissionCatalog.IsDeclared(permission)) undeclared.Add(permission);
                }
            }
            finally
            {
                _ = raw.sqlite3_finalize(statement);
            }

            return (IReadOnlyList<string>)undeclared;
        });
    }

    private static void WritePermissions(DatastoreConnection connection, Role role)
    {
        // Walks the role's permission map as key and limit pairs. An empty map writes no rows,
        // which after Update's delete leaves the role with no grants.
        foreach (var (permission, limit) in role.Permissions)
        {
            // A limit that is not held grants nothing, so no row is written for it.
            if (!limit.IsHeld) continue;
            SecurityRowStamp.Execute(
                connection,
                "INSERT INTO role_permission (role_uid, permission, threshold_e4) VALUES (?1, ?2, ?3);",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, role.Uid);
                    // The stored text is the permission's name, which ReadPermissions turns back
                    // into a key through PermissionKey.For.
                    raw.sqlite3_bind_text(statement, 2, permission.Name);

                    // The bound magnitude is stored. An unbounded limit stores NULL.
                    if (limit.IsUnbounded || !limit.IsHeld) raw.sqlite3_bind_null(statement, 3);
                    else raw.sqlite3_bind_int64(statement, 3, limit.ScaledUnits);
                });
        }
    }

    private static Dictionary<PermissionKey, PermissionLimit> ReadPermissions(DatastoreConnection connection, Guid roleUid)
    {
        var permissions = new Dictionary<PermissionKey, PermissionLimit>();
        var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT permission, threshold_e4 FROM role_permission WHERE role_uid = ?1;");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, roleUid);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                var name = raw.sqlite3_column_text(statement, 0).utf8_to_string();

                // An undeclared name is dropped on read rather than trusted into membership.
                if (!PermissionCatalog.IsDeclared(name)) continue;
                // Inverts WritePermissions: NULL reads back as Unbounded and any number as UpTo of
                // that value. A limit that was not held has no row, so it is absent from the map.
                // If two rows share a name, the later one overwrites the earlier.
                permissions[PermissionKey.For(name)] = raw.sqlite3_column_type(statement, 1) == raw.SQLITE_NULL
                    ? PermissionLimit.Unbounded
                    : PermissionLimit.UpTo(raw.sqlite3_column_int64(statement, 1));
            }
        }
        finally
        {
            _ = raw.sqlite3_finalize(statement);
        }

        return permissions;
    }

    private static Role? ReadOne(DatastoreConnection connection, string sql, Action<sqlite3_stmt> bind)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind(statement);
            // Reads only the first matching row; the finally block finalises the statement before
            // the role reaches the caller.
            return SqliteCall.Step(statement, connection.Handle) ? ReadRole(statement) : null;
        }
        finally
        {
            _ = raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Fields are read by position in Columns. Name comes from display_name at index 2, the name
    /// column at index 1 is not read, and Permissions is left for the caller to fill.
    /// </summary>
    private static Role ReadRole(sqlite3_stmt statement) => new()
    {
        Uid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
        Name = raw.sqlite3_column_text(statement, 2).utf8_to_string(),
        Description = raw.sqlite3_column_text(statement, 3).utf8_to_string(),
        Colour = raw.sqlite3_column_text(statement, 4).utf8_to_string(),
        IsSystem = raw.sqlite3_column_int(statement, 5) == 1,
        IsArchived = raw.sqlite3_column_int(statement, 6) == 1,
    };
}
