using System.Runtime.InteropServices;

using SQLitePCL;

using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Security;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

using static TalroVia.Persistence.Engine.SqliteCall;

namespace TalroVia.Persistence.Network;

/// <summary>
/// The Branch's own X.509 authority – one row per Branch (migration 029).
///
/// <para>For the Server it is the whole point of the network: the key that signs every
/// server leaf names one of the rows here. A row is written once and never prunable,
/// and every re-enrolment adds a new one under a
/// new UID, so a device can trust two authorities across the rotation while new leaves
/// are signed by the most recent.</para>
///
/// <para>Holding the private key outside this store, and never persisting it, is the
/// caller's contract. A Client only ever writes the public half it was sent.</para>
/// </summary>
public sealed class BranchAuthorityStore
{
    /// <summary>
    /// Column order here is the ordinal order ReadRow reads by: uid 0, branch_uid 1, subject 2,
    /// certificate 3, serial 4, not_before_utc 5, not_after_utc 6. Reordering this list without
    /// ReadRow misreads every field.
    /// </summary>
    private const string Columns = "uid, branch_uid, subject, certificate, serial, not_before_utc, not_after_utc";

    private readonly DatastoreConnection connection;

    public BranchAuthorityStore(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <summary>
    /// The Branch's current authority, or null where none has been written yet -- the
    /// Server before its first start, ever. Retired rows are history: a server leaf
    /// already issued names one of them, so nothing reads them back.
    /// </summary>
    public BranchAuthorityRecord ReadCurrent(Guid branchUid)
    {
        // Only the row with is_current = 1 is read, so a branch whose rows are all retired or
        // superseded reads back as null, the same as one with no rows at all.
        var statement = PrepareForRead(
            connection.Handle,
            FormattableString.Invariant(
                $"SELECT {Columns} FROM branch_authority WHERE branch_uid = ?1 AND is_current = 1;"));

        try
        {
            SecurityRowStamp.BindUid(statement, 1, branchUid);
            // Step is called once, so if more than one current row ever existed for the branch,
            // only the first one SQLite returns comes back.
            return Step(statement, connection.Handle) ? ReadRow(statement) : null;
        }
        finally
        {
            // Finalize runs on every path, including a throw from BindUid or Step, so the prepared
            // statement is never left open on the connection.
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Marks the Branch's current authority superseded, freeing the one-current index for
    /// a fresh row. True where a row was actually current -- a first start changes none.
    /// The row itself is never deleted: a leaf a peer still verifies names it.
    /// </summary>
    public bool MarkSuperseded(Guid branchUid)
    {
        var statement = PrepareForRead(
            connection.Handle,
            "UPDATE branch_authority SET is_current = 0 WHERE branch_uid = ?1 AND is_current = 1;");

        try
        {
            SecurityRowStamp.BindUid(statement, 1, branchUid);
            Step(statement, connection.Handle);
            // sqlite3_changes counts the rows the most recent statement on this connection
            // changed, so it has to be read right after Step and before anything else runs on the
            // same handle.
            return raw.sqlite3_changes(connection.Handle) > 0;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Marks a row the Branch's current authority, stamped the single process-local way.
    /// The caller is responsible for superseding the one it displaces first:
    /// inserting over a current row is exactly what the one-current index exists to stop.
    /// </summary>
    public BranchAuthorityRecord Insert(
        Guid uid,
        Guid branchUid,
        string subject,
        byte[] certificate,
        byte[] serial,
        DateTimeOffset notBefore,
        DateTimeOffset notAfter,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentNullException.ThrowIfNull(serial);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);

        // The stamp is taken before the statement is prepared, so the time columns record when the
        // insert was requested.
        var stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
        var timestamps = stamp.Take();

        var statement = PrepareForRead(
            connection.Handle,
            """
            INSERT INTO branch_authority (
              uid, branch_uid, subject, certificate, serial, not_before_utc, not_after_utc, is_current,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, 1, ?8, ?9, ?10, ?11, ?12, ?13);
            """);

        try
        {
            SecurityRowStamp.BindUid(statement, 1, uid);
            SecurityRowStamp.BindUid(statement, 2, branchUid);
            raw.sqlite3_bind_text(statement, 3, subject);
            raw.sqlite3_bind_blob(statement, 4, certificate);
            raw.sqlite3_bind_blob(statement, 5, serial);
            raw.sqlite3_bind_int64(statement, 6, SecurityRowStamp.ToMicroseconds(notBefore));
            raw.sqlite3_bind_int64(statement, 7, SecurityRowStamp.ToMicroseconds(notAfter));
            // BindDeviceAndTime fills parameters 8 through 13 from one Take, so device_ordinal and
            // the five time columns all come from a single reading.
            stamp.BindDeviceAndTime(statement, 8, timestamps);

            Step(statement, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }

        // The returned record holds the caller's arrays as they were passed, not bytes read back
        // from the row.
        return new BranchAuthorityRecord(uid, branchUid, subject, certificate, serial, notBefore, notAfter);
    }

    /// <summary>
    /// Retires one authority: no longer current, but never deleted -- a server leaf
    /// already issued names it, and a device still trusting that leaf must keep
    /// resolving its issuer.
    /// </summary>
    public void Retire(Guid uid)
    {
        // This is keyed on the row uid, not the branch, so it can retire a row that is not
        // current. An unknown uid changes nothing and raises no error.
        SecurityRowStamp.Execute(
            connection,
            "UPDATE branch_authority SET is_current = 0 WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, uid));
    }

    /// <summary>
    /// Blob reads are copied with ToArray, because the span SQLite returns is only valid until the
    /// statement steps again or is finalized.
    /// </summary>
    private static BranchAuthorityRecord ReadRow(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
        raw.sqlite3_column_text(statement, 2).utf8_to_string(),
        raw.sqlite3_column_blob(statement, 3).ToArray(),
        raw.sqlite3_column_blob(statement, 4).ToArray(),
        SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 5)),
        SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 6)));
}
