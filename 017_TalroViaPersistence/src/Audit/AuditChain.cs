/*
 * Appends audit rows to a per-device hash chain in SQLite, and later verifies a device's chain.
 * Append reads the device's highest seq and its hash, computes the new row's hash with Hash,
 * inserts all 22 columns and returns the seq and hash it wrote. Verify reads the same columns in
 * seq order through Read, recomputes each hash from the one before it, and stops at the first
 * mismatch. Columns, the insert's bind numbers, Read's column indexes and Hash's field order must
 * all agree, because every one of them addresses fields by position.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Audit;

/// <summary>
/// The per-device hash chain of the <c>audit</c> table: each row carries a <c>seq</c> one above
/// the device's previous row and a <c>row_hash</c> computed over the previous row's hash, its own
/// <c>seq</c> and every field it stores, so an edited, removed or inserted row breaks every hash
/// after it.
/// </summary>
/// <remarks>
/// Append neither begins nor commits a transaction: it runs inside the caller's, so the entry
/// commits or rolls back with the change it records.
/// </remarks>
internal static class AuditChain
{
    /// <summary>The hash the first row of a device's chain links to.</summary>
    private static readonly byte[] Genesis = new byte[SHA256.HashSizeInBytes];

    private const string Columns =
        "seq, uid, category, action, entity_type, entity_uid, actor_uid, approver_uid, before_value, after_value, "
        + "reason, branch_uid, register_uid, app_version, online_state, device_ordinal, occurred_at_utc, "
        + "sys_clock_utc, boot_session_id, mono_ticks, time_confidence, row_hash";

    /// <summary>Appends <paramref name="entry"/> as the next row of its device's chain.</summary>
    internal static AuditRow Append(DatastoreConnection connection, AuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(entry);

        // With no row yet for this device, the new row gets seq 1 and links to Genesis.
        long previousSeq = 0;
        var previousHash = Genesis;
        // Only the device's newest row matters: its seq and its stored hash.
        var last = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT seq, row_hash FROM audit WHERE device_ordinal = ?1 ORDER BY seq DESC LIMIT 1;");
        try
        {
            // SQLite parameters are numbered from 1.
            raw.sqlite3_bind_int(last, 1, entry.DeviceOrdinal);
            if (SqliteCall.Step(last, connection.Handle))
            {
                previousSeq = raw.sqlite3_column_int64(last, 0);
                // The blob is copied out because the span SQLite returns is valid only until the
                // statement steps again or is finalised.
                previousHash = raw.sqlite3_column_blob(last, 1).ToArray();
            }
        }
        finally
        {
            // The statement is finalised even if the step throws.
            raw.sqlite3_finalize(last);
        }

        // If the device's last row has seq 41, this row gets 42, and its hash covers row 41's
        // hash.
        var seq = previousSeq + 1;
        // The hash is computed over the same entry values that are bound below, so Verify can
        // recompute it from the stored row.
        var rowHash = Hash(previousHash, seq, entry);
        var insert = SqliteCall.PrepareForRead(
            connection.Handle,
            "INSERT INTO audit (" + Columns + ") VALUES "
            + "(?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21, ?22);");
        try
        {
            // Parameter numbers follow the Columns order, from 1 for seq to 22 for row_hash.
            raw.sqlite3_bind_int64(insert, 1, seq);
            raw.sqlite3_bind_blob(insert, 2, entry.Uid);
            raw.sqlite3_bind_int(insert, 3, entry.Category);
            raw.sqlite3_bind_int(insert, 4, entry.Action);
            raw.sqlite3_bind_int(insert, 5, entry.EntityType);
            // A null field binds SQL NULL rather than an empty blob. Nullable reads it back as
            // null, and Hash encodes that with length -1.
            BindNullable(insert, 6, entry.EntityUid);
            raw.sqlite3_bind_blob(insert, 7, entry.ActorUid);
            BindNullable(insert, 8, entry.ApproverUid);
            BindNullable(insert, 9, entry.BeforeValue);
            BindNullable(insert, 10, entry.AfterValue);
            raw.sqlite3_bind_text(insert, 11, entry.Reason);
            raw.sqlite3_bind_blob(insert, 12, entry.BranchUid);
            BindNullable(insert, 13, entry.RegisterUid);
            raw.sqlite3_bind_text(insert, 14, entry.AppVersion);
            raw.sqlite3_bind_int(insert, 15, entry.OnlineState);
            raw.sqlite3_bind_int(insert, 16, entry.DeviceOrdinal);
            raw.sqlite3_bind_int64(insert, 17, entry.OccurredAtUtc);
            raw.sqlite3_bind_int64(insert, 18, entry.SysClockUtc);
            raw.sqlite3_bind_blob(insert, 19, entry.BootSessionId);
            raw.sqlite3_bind_int64(insert, 20, entry.MonoTicks);
            raw.sqlite3_bind_int(insert, 21, entry.TimeConfidence);
            raw.sqlite3_bind_blob(insert, 22, rowHash);
            SqliteCall.Step(insert, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(insert);
        }

        // The returned row carries the seq and hash just written, alongside the entry.
        return new AuditRow(seq, rowHash, entry);
    }

    /// <summary>
    /// Walks the device's chain in <c>seq</c> order and stops at the first row whose
    /// <c>seq</c> skips, or whose stored hash does not recompute from its predecessor.
    /// </summary>
    internal static AuditChainVerdict Verify(DatastoreConnection connection, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT " + Columns + " FROM audit WHERE device_ordinal = ?1 ORDER BY seq;");
        try
        {
            raw.sqlite3_bind_int(statement, 1, deviceOrdinal);
            // verified counts the rows that passed. On a failure it tells how many good rows came
            // before the bad one.
            long verified = 0;
            // A chain must start at 1 with no gaps or repeats. Rows 1, 2 and 4 stop at row 4 with
            // verified 2 and "Expected seq 3, found 4."
            long expectedSeq = 1;
            var previousHash = Genesis;
            while (SqliteCall.Step(statement, connection.Handle))
            {
                var row = Read(statement);
                if (row.Seq != expectedSeq)
                {
                    return new AuditChainVerdict(false, verified, row.Seq,
                        FormattableString.Invariant($"Expected seq {expectedSeq}, found {row.Seq}."));
                }

                // The full contents are compared, and a stored hash of a different length never
                // matches.
                if (!CryptographicOperations.FixedTimeEquals(Hash(previousHash, row.Seq, row.Entry), row.RowHash))
                {
                    return new AuditChainVerdict(false, verified, row.Seq,
                        "The stored row hash does not match the row's contents and its predecessor.");
                }

                // The next row links to the stored hash, which has just been shown to equal the
                // recomputed one.
                previousHash = row.RowHash;
                expectedSeq++;
                verified++;
            }

            // An empty chain verifies as true with 0 rows.
            return new AuditChainVerdict(true, verified, null, string.Empty);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Column indexes here start at 0, unlike bind numbers: 0 is seq, 21 is row_hash, and the entry
    /// fields lie between them in Columns order.
    /// </summary>
    private static AuditRow Read(sqlite3_stmt statement) =>
        new(
            raw.sqlite3_column_int64(statement, 0),
            raw.sqlite3_column_blob(statement, 21).ToArray(),
            new AuditEntry
            {
                Uid = raw.sqlite3_column_blob(statement, 1).ToArray(),
                Category = raw.sqlite3_column_int(statement, 2),
                Action = raw.sqlite3_column_int(statement, 3),
                EntityType = raw.sqlite3_column_int(statement, 4),
                EntityUid = Nullable(statement, 5),
                ActorUid = raw.sqlite3_column_blob(statement, 6).ToArray(),
                ApproverUid = Nullable(statement, 7),
                BeforeValue = Nullable(statement, 8),
                AfterValue = Nullable(statement, 9),
                Reason = raw.sqlite3_column_text(statement, 10).utf8_to_string() ?? string.Empty,
                BranchUid = raw.sqlite3_column_blob(statement, 11).ToArray(),
                RegisterUid = Nullable(statement, 12),
                AppVersion = raw.sqlite3_column_text(statement, 13).utf8_to_string() ?? string.Empty,
                OnlineState = raw.sqlite3_column_int(statement, 14),
                DeviceOrdinal = raw.sqlite3_column_int(statement, 15),
                OccurredAtUtc = raw.sqlite3_column_int64(statement, 16),
                SysClockUtc = raw.sqlite3_column_int64(statement, 17),
                BootSessionId = raw.sqlite3_column_blob(statement, 18).ToArray(),
                MonoTicks = raw.sqlite3_column_int64(statement, 19),
                TimeConfidence = raw.sqlite3_column_int(statement, 20),
            });

    /// <summary>
    /// SHA-256 over the predecessor's hash, the row's seq and each field in column order. Every
    /// blob and text is length-prefixed (-1 for NULL), so no two different rows encode alike.
    /// </summary>
    private static byte[] Hash(byte[] previousHash, long seq, AuditEntry entry)
    {
        // The order of writes here defines the hash. Reordering, adding or widening a field
        // changes every hash, so rows already written would no longer verify.
        using var buffer = new MemoryStream();
        buffer.Write(previousHash);
        // int fields are widened to 8 bytes, so a Category of 3 is written as 03 followed by seven
        // zero bytes.
        Number(buffer, seq);
        Bytes(buffer, entry.Uid);
        Number(buffer, entry.Category);
        Number(buffer, entry.Action);
        Number(buffer, entry.EntityType);
        Bytes(buffer, entry.EntityUid);
        Bytes(buffer, entry.ActorUid);
        Bytes(buffer, entry.ApproverUid);
        Bytes(buffer, entry.BeforeValue);
        Bytes(buffer, entry.AfterValue);
        // Text is hashed as its UTF-8 bytes, with a length prefix like any blob.
        Bytes(buffer, System.Text.Encoding.UTF8.GetBytes(entry.Reason));
        Bytes(buffer, entry.BranchUid);
        Bytes(buffer, entry.RegisterUid);
        Bytes(buffer, System.Text.Encoding.UTF8.GetBytes(entry.AppVersion));
        Number(buffer, entry.OnlineState);
        Number(buffer, entry.DeviceOrdinal);
        Number(buffer, entry.OccurredAtUtc);
        Number(buffer, entry.SysClockUtc);
        Bytes(buffer, entry.BootSessionId);
        Number(buffer, entry.MonoTicks);
        Number(buffer, entry.TimeConfidence);
        return SHA256.HashData(buffer.ToArray());
    }

    private static void Number(MemoryStream buffer, long value)
    {
        Span<byte> bytes = stackalloc byte[sizeof(long)];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        buffer.Write(bytes);
    }

    private static void Bytes(MemoryStream buffer, byte[]? value)
    {
        Span<byte> length = stackalloc byte[sizeof(int)];
        // A null value writes FF FF FF FF and nothing else, an empty array writes 00 00 00 00, and
        // a 16-byte uid writes 10 00 00 00 followed by its bytes.
        BinaryPrimitives.WriteInt32LittleEndian(length, value?.Length ?? -1);
        buffer.Write(length);
        if (value is not null)
        {
            buffer.Write(value);
        }
    }

    private static void BindNullable(sqlite3_stmt statement, int index, byte[]? value)
    {
        if (value is null)
        {
            raw.sqlite3_bind_null(statement, index);
            return;
        }

        raw.sqlite3_bind_blob(statement, index, value);
    }

    /// <summary>
    /// The column type is checked first because reading a NULL as a blob would give an empty array.
    /// Hash would encode that with length 0 instead of -1, so a row with a null field would fail
    /// verification.
    /// </summary>
    private static byte[]? Nullable(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? null
            : raw.sqlite3_column_blob(statement, index).ToArray();
}
