/*
 * Persists each person's run of refused sign-ins and any lockout, keyed by user uid and by this
 * store's device ordinal. Read and ReadMany turn stored rows into LockoutState values through the
 * writer's read path, and a person with no row comes back as LockoutState.None. Write replaces the
 * whole state through the writer's submit path and blocks until that work finishes. Every
 * statement is finalized in a finally block, so a failed bind or step does not leave it open.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Identity;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// SQLite implementation of <see cref="IAuthFailureStore"/>: one row per person per drive.
///
/// A missing row reads back as <see cref="LockoutState.None"/>, because a person who has
/// never been refused is indistinguishable from one whose lockout has run its course.
/// </summary>
public sealed class SqliteAuthFailureStore : IAuthFailureStore
{
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Scopes every query and write, so rows recorded under another ordinal are invisible to this
    /// instance.
    /// </summary>
    private readonly int deviceOrdinal;

    public SqliteAuthFailureStore(DatastoreWriter writer, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);

        this.writer = writer;
        this.deviceOrdinal = deviceOrdinal;
    }

    public LockoutState Read(Guid userUid)
    {
        return writer.Read(connection =>
        {
            var statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT consecutive_failures, locked_until_utc, last_failure_at_utc\n" +
                "FROM auth_failure_state WHERE user_uid = ?1 AND device_ordinal = ?2;");
            try
            {
                SecurityRowStamp.BindUid(statement, 1, userUid);
                raw.sqlite3_bind_int(statement, 2, deviceOrdinal);

                // When the step yields a row, its three columns map in SELECT order; with no row
                // the person reads as LockoutState.None.
                return SqliteCall.Step(statement, connection.Handle)
                    ? new LockoutState(
                        raw.sqlite3_column_int(statement, 0),
                        SecurityRowStamp.ReadNullableInstant(statement, 1),
                        SecurityRowStamp.ReadNullableInstant(statement, 2))
                    : LockoutState.None;
            }
            finally
            {
                // Runs whether binding, stepping or mapping throws, so the prepared statement is
                // released in every case.
                raw.sqlite3_finalize(statement);
            }
        });
    }

    /// <inheritdoc />
    /// <remarks>
    /// One statement per 500 people rather than one per person. Every account can be
    /// refused, so a per-account read is a round trip for each name on the screen; this
    /// is one for all of them. Five hundred leaves the statement well under SQLite's bind
    /// limit.
    /// </remarks>
    public IReadOnlyDictionary<Guid, LockoutState> ReadMany(IReadOnlyCollection<Guid> userUids)
    {
        ArgumentNullException.ThrowIfNull(userUids);

        const int Chunk = 500;

        // Duplicates are dropped first so no uid is bound twice. Seeding every distinct uid with
        // None gives the result a key for each one, even when no row exists.
        var people = userUids.Distinct().ToArray();
        var found = people.ToDictionary(uid => uid, _ => LockoutState.None);
        // An empty request returns the empty map without opening a read.
        if (people.Length == 0)
        {
            return found;
        }

        var device = deviceOrdinal;

        writer.Read(connection =>
        {
            // With 1,201 distinct uids the slices hold 500, 500 and 201, so three statements run.
            // Each binds the device at ?1 and its uids from ?2 upward.
            foreach (var slice in people.Chunk(Chunk))
            {
                var statement = SqliteCall.PrepareForRead(connection.Handle,
                    "SELECT user_uid, consecutive_failures, locked_until_utc, last_failure_at_utc\n" +
                    "FROM auth_failure_state WHERE device_ordinal = ?1 AND user_uid IN (" +
                    $"{SqliteRoleStore.Placeholders(2, slice.Length)});");
                try
                {
                    raw.sqlite3_bind_int(statement, 1, device);
                    for (var i = 0; i < slice.Length; i++)
                    {
                        SecurityRowStamp.BindUid(statement, 2 + i, slice[i]);
                    }

                    while (SqliteCall.Step(statement, connection.Handle))
                    {
                        // A stored row overwrites the None seed for its uid, and uids with no row
                        // keep the seed.
                        found[Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0))] = new LockoutState(
                            raw.sqlite3_column_int(statement, 1),
                            SecurityRowStamp.ReadNullableInstant(statement, 2),
                            SecurityRowStamp.ReadNullableInstant(statement, 3));
                    }
                }
                finally
                {
                    raw.sqlite3_finalize(statement);
                }
            }

            return true;
        });

        return found;
    }

    public void Write(Guid userUid, LockoutState state)
    {
        // Submit returns a task. Waiting on it with GetAwaiter().GetResult() makes Write
        // synchronous and rethrows any failure of the submitted work without wrapping it.
        writer.Submit(connection =>
        {
            // INSERT OR REPLACE writes the caller's full state, not an increment, so the caller
            // works out the new count and lock times before calling.
            SecurityRowStamp.Execute(connection,
                "INSERT OR REPLACE INTO auth_failure_state (\n" +
                "  user_uid, device_ordinal, consecutive_failures, locked_until_utc, last_failure_at_utc)\n" +
                "VALUES (?1, ?2, ?3, ?4, ?5);",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, userUid);
                    raw.sqlite3_bind_int(statement, 2, deviceOrdinal);
                    raw.sqlite3_bind_int(statement, 3, state.ConsecutiveFailures);
                    SecurityRowStamp.BindNullableInstant(statement, 4, state.LockedUntilEffectiveUtc);
                    SecurityRowStamp.BindNullableInstant(statement, 5, state.LastFailureAtEffectiveUtc);
                });
        }).GetAwaiter().GetResult();
    }
}
