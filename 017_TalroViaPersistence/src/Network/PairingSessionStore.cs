using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Network;

/// <summary>
/// Commercial on-server store over <c>device_pairing</c>. It
/// works directly on the datastore connection it is given; callers serialize
/// access to that connection.
/// </summary>
[EditionFeature(Feature.MultiTill)]
public sealed class PairingSessionStore
{
    /// <summary>
    /// The order here fixes the column indexes ReadRow decodes, so a column can only be appended at
    /// the end or moved together with ReadRow.
    /// </summary>
    private const string Columns = "uid, branch_uid, code_salt, code_hash, created_at_utc, "
                                 + "expires_at_utc, state, attempts, claimed_by_device_uid";

    private readonly DatastoreConnection connection;

    /// <summary>
    /// Initializes the store over the datastore it readies. The constructor
    /// carries no migration: <c>device_pairing</c> must already exist before
    /// any session is read or written.
    /// </summary>
    /// <param name="connection">The datastore; ready after the configured
    /// migrator has run, so <c>device_pairing</c> already exists.</param>
    /// <exception cref="ArgumentNullException"><paramref name="connection"/> is null.</exception>
    public PairingSessionStore(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <summary>Persists a newly offered session with its UTC creation time.</summary>
    /// <exception cref="ArgumentNullException">A dependency is null.</exception>
    public void Insert(
        PairingSessionRecord session,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);

        // One stamp is taken per insert, so every time column of the row comes from a single
        // reading of the clock.
        var stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
        DocumentTimestamps timestamps = stamp.Take();

        // The claimant column is written as a literal NULL, so a newly offered session never has a
        // claimant. Placeholder ?9 onward is the stamp's device-and-time block, six values in all.
        var statement = SqliteCall.PrepareForRead(connection.Handle, "INSERT INTO device_pairing (\n"
                                                                     + "  uid, branch_uid, code_salt, code_hash, created_at_utc, expires_at_utc,"
                                                                     + " state, attempts,\n"
                                                                     + "  claimed_by_device_uid,\n"
                                                                     + "  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks,"
                                                                     + " time_confidence)\n"
                                                                     + "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, NULL, ?9, ?10, ?11, ?12, ?13, ?14);");
        // The statement is finalized in the finally block, so a failing bind or step never leaves
        // a prepared statement open on the shared connection.
        try
        {
            SecurityRowStamp.BindUid(statement, 1, session.Uid);
            SecurityRowStamp.BindUid(statement, 2, session.BranchUid);
            raw.sqlite3_bind_blob(statement, 3, session.Salt);
            raw.sqlite3_bind_blob(statement, 4, session.Digest);
            // Times are stored as integer microseconds. ReadRow converts them back with
            // FromMicroseconds, so both sides must keep the same unit.
            raw.sqlite3_bind_int64(statement, 5, SecurityRowStamp.ToMicroseconds(session.CreatedAtUtc));
            raw.sqlite3_bind_int64(statement, 6, SecurityRowStamp.ToMicroseconds(session.ExpiresAtUtc));
            // The state is stored as its integer code. Renumbering PairingState would change the
            // meaning of rows already stored.
            raw.sqlite3_bind_int(statement, 7, (int)session.State);
            raw.sqlite3_bind_int(statement, 8, session.Attempts);
            // Binding starts at index 9 and runs through 14, matching the last six placeholders of
            // the insert.
            stamp.BindDeviceAndTime(statement, 9, timestamps);
            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>Reads one session, or null when no session bears the UUIDv7.</summary>
    public PairingSessionRecord? Read(Guid uid)
    {
        var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            FormattableString.Invariant($"SELECT {Columns} FROM device_pairing WHERE uid = ?1;"));
        try
        {
            SecurityRowStamp.BindUid(statement, 1, uid);
            // Only the first row is read. The lookup is by uid, so at most one row is expected.
            return SqliteCall.Step(statement, connection.Handle) ? ReadRow(statement) : null;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>Persists a session's new state, attempt count, and claimant.</summary>
    public void Update(PairingSessionRecord session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Only state, attempts and the claimant change. Salt, digest and the time columns keep the
        // values written by Insert. An unknown uid updates no row and raises nothing.
        SecurityRowStamp.Execute(
            connection,
            "UPDATE device_pairing SET state = ?1, attempts = ?2, claimed_by_device_uid = ?3 "
            + "WHERE uid = ?4;",
            statement =>
            {
                raw.sqlite3_bind_int(statement, 1, (int)session.State);
                raw.sqlite3_bind_int(statement, 2, session.Attempts);
                // A null claimant clears any claimant already stored instead of leaving it
                // unchanged.
                if (session.ClaimedByDeviceUid is { } claimant)
                {
                    SecurityRowStamp.BindUid(statement, 3, claimant);
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 3);
                }

                SecurityRowStamp.BindUid(statement, 4, session.Uid);
            });
    }

    /// <summary>
    /// Every offered session of a branch, oldest first; an empty list when the
    /// branch has no open offer.
    /// </summary>
    public IReadOnlyList<PairingSessionRecord> Offered(Guid branchUid)
    {
        var sessions = new List<PairingSessionRecord>();
        var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            FormattableString.Invariant($"SELECT {Columns} FROM device_pairing WHERE branch_uid = ?1 AND state = {(int)PairingState.Offered} ORDER BY created_at_utc, uid;"));
        try
        {
            SecurityRowStamp.BindUid(statement, 1, branchUid);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                sessions.Add(ReadRow(statement));
            }
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }

        return sessions;
    }

    /// <summary>
    /// Decodes the column order <see cref="Columns"/> fixes. The state code is
    /// read as stored; the application owns its meaning.
    /// </summary>
    private static PairingSessionRecord ReadRow(sqlite3_stmt statement)
    {
        Guid uid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0));
        Guid branch = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1));
        byte[] salt = raw.sqlite3_column_blob(statement, 2).ToArray();
        byte[] digest = raw.sqlite3_column_blob(statement, 3).ToArray();
        DateTimeOffset createdAt = SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 4));
        DateTimeOffset expiresAt = SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 5));
        int state = raw.sqlite3_column_int(statement, 6);
        int attempts = raw.sqlite3_column_int(statement, 7);
        // The claimant column can be NULL, so its type is checked before the blob is read as a
        // UUID.
        Guid? claimedBy = raw.sqlite3_column_type(statement, 8) is not raw.SQLITE_NULL
                              ? Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 8))
                              : null;
        // The state code is cast without any range check, so a code unknown to PairingState passes
        // through unchanged.
        return new PairingSessionRecord(
            uid,
            branch,
            salt,
            digest,
            createdAt,
            expiresAt,
            (PairingState)state,
            attempts,
            claimedBy);
    }
}
