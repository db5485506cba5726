/*
 * Records which roles each person holds in the user_role table and resolves them into Role objects
 * through the injected IRoleStore. Reads first collect role uids from user_role inside a writer
 * read. Those uids are then passed to the role store, so role fields and permissions come from
 * that store's own queries. Assign and Unassign each submit a single insert or delete and block
 * until it finishes.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Role membership per person, held in a separate table from the identity row.
/// </summary>
public sealed class SqliteUserRoleStore : IUserRoleStore
{
    private const int Chunk = 500;

    private readonly DatastoreWriter writer;
    private readonly IRoleStore roles;
    private readonly SecurityRowStamp stamp;

    public SqliteUserRoleStore(DatastoreWriter writer, IRoleStore roles, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(roles);
        this.writer = writer;
        this.roles = roles;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>
    /// Each role uid triggers its own roles.Find after the membership read has finished. OfType
    /// drops uids the role store no longer finds.
    /// </summary>
    public IReadOnlyList<Role> RolesOf(Guid userUid) => ReadRoleUids("SELECT role_uid FROM user_role WHERE user_uid = ?1;", userUid)
        .Select(roles.Find)
        .OfType<Role>()
        .ToList();

    public IReadOnlyDictionary<Guid, IReadOnlyList<Role>> RolesOfMany(IReadOnlyCollection<Guid> userUids)
    {
        ArgumentNullException.ThrowIfNull(userUids);
        var people = userUids.Distinct().ToArray();

        // Every person gets an entry, even one holding no role — an absent key would read as
        // "no such person" on the caller's side, which it is not.
        var assigned = people.ToDictionary(uid => uid, _ => new List<Guid>());
        // With nobody requested, no statement is prepared. FindMany then gets an empty list and
        // returns at once, and the result is an empty dictionary.
        if (people.Length != 0)
        {
            writer.Read(connection =>
            {
                foreach (var chunk in people.Chunk(Chunk))
                {
                    // Uses the same chunking and numbered placeholders as the role store. ORDER BY
                    // keeps each person's role uids sorted by stored value within a chunk.
                    var statement = SqliteCall.PrepareForRead(
                        connection.Handle,
                        FormattableString.Invariant($"SELECT user_uid, role_uid FROM user_role WHERE user_uid IN ({SqliteRoleStore.Placeholders(1, chunk.Length)}) ORDER BY user_uid, role_uid;"));
                    try
                    {
                        for (var index = 0; index < chunk.Length; index++) SecurityRowStamp.BindUid(statement, index + 1, chunk[index]);
                        while (SqliteCall.Step(statement, connection.Handle))
                        {
                            // Every returned user_uid was bound in this chunk, so its key already
                            // exists in assigned.
                            assigned[TalroVia.Core.Identity.Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0))]
                                .Add(TalroVia.Core.Identity.Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)));
                        }
                    }
                    finally
                    {
                        _ = raw.sqlite3_finalize(statement);
                    }
                }

                // The returned value is discarded; Read needs a result, and the real work is
                // filling assigned.
                return true;
            });
        }

        // One bulk role fetch for the whole population, reused for every person; an unresolvable
        // assignment edge is dropped.
        var found = roles.FindMany(assigned.Values.SelectMany(each => each).Distinct().ToList());
        // A person with role uids A and B, where only A resolves, gets a list holding just A's
        // Role. A person with no rows gets an empty list.
        return assigned.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<Role>)pair.Value.Where(found.ContainsKey).Select(uid => found[uid]).ToList());
    }

    public IReadOnlyList<Guid> HoldersOf(Guid roleUid) =>
        ReadRoleUids("SELECT user_uid FROM user_role WHERE role_uid = ?1;", roleUid);

    public void Assign(Guid userUid, Guid roleUid)
    {
        // One provenance reading is taken before submission and bound into the columns from ?3
        // onward.
        var timestamps = stamp.Take();
        // OR IGNORE skips a row that would break a table constraint instead of failing. If the
        // table keys the user and role pair, a repeated assignment is a quiet no-op.
        writer.Submit(connection => SecurityRowStamp.Execute(
                connection,
                """
                INSERT OR IGNORE INTO user_role (
                  user_uid, role_uid,
                  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, userUid);
                    SecurityRowStamp.BindUid(statement, 2, roleUid);
                    stamp.BindDeviceAndTime(statement, 3, timestamps);
                }))
            .GetAwaiter().GetResult();
    }

    /// <summary>
    /// Deleting an assignment that does not exist affects no rows and raises no error from SQLite.
    /// </summary>
    public void Unassign(Guid userUid, Guid roleUid) => writer.Submit(connection => SecurityRowStamp.Execute(
            connection,
            "DELETE FROM user_role WHERE user_uid = ?1 AND role_uid = ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, userUid);
                SecurityRowStamp.BindUid(statement, 2, roleUid);
            }))
        .GetAwaiter().GetResult();

    /// <summary>
    /// Shared by RolesOf and HoldersOf, which both select one uid column at index 0 filtered by a
    /// single bound uid, so either query fits this reader.
    /// </summary>
    private IReadOnlyList<Guid> ReadRoleUids(string sql, Guid key) => writer.Read(connection =>
    {
        var uids = new List<Guid>();
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            SecurityRowStamp.BindUid(statement, 1, key);
            while (SqliteCall.Step(statement, connection.Handle)) uids.Add(TalroVia.Core.Identity.Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)));
        }
        finally
        {
            _ = raw.sqlite3_finalize(statement);
        }

        return (IReadOnlyList<Guid>)uids;
    });
}
