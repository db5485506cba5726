/*
 * Composes each voucher from one query, VoucherSql plus a WHERE or ORDER suffix, and derives its
 * balance and status in ReadVoucher at the instant the caller passes. Revoke and edit each open a
 * journal operation first, then submit their work to the writer inside a BEGIN IMMEDIATE
 * transaction. That transaction re-reads the voucher, checks it, writes one entry and queues it
 * for replication. Journalled abandons the operation when the result is a refusal or the write
 * throws. Reads take no transaction and go through writer.Read.
 */
using TalroVia.Application.Customers;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Customers;

/// <summary>
/// The store-credit vouchers, one per <c>store_credit_issue</c> row, with their movements in
/// <c>store_credit_entry</c>: what was issued, redeemed and released (revoked), and every change of
/// holder, expiry or note. A voucher's balance is derived from the entries, never stored. A revoke
/// or an edit is one entry, journalled as an operation and logged for the branch network; an edit
/// also moves the issue's holder and expiry, which redemption reads.
/// </summary>
[EditionFeature(Feature.StoreCreditVouchers)]
public sealed class SqliteStoreCreditVoucherStore : IStoreCreditVoucherStore
{
    /// <summary>
    /// The directions are cast to int so they can be interpolated straight into the SQL text below.
    /// </summary>
    private const int Issued = (int)StoreCreditDirection.Issued;
    private const int Redeemed = (int)StoreCreditDirection.Redeemed;
    private const int Revoked = (int)StoreCreditDirection.Revoked;

    /// <summary>
    /// ReadVoucher reads these columns by position 0 to 11, so adding or reordering a column means
    /// changing its indexes too. Invariant formatting keeps the interpolated integers free of
    /// culture separators. The note column is the one on the latest Changed entry, by time and then
    /// uid. The last column is 1 as soon as any revoke entry exists, whatever the amounts.
    /// </summary>
    private static readonly string VoucherSql = FormattableString.Invariant($"""
        SELECT i.uid, coalesce(i.document_number, ''), i.customer_uid, i.amount_e4,
               coalesce((SELECT sum(e.amount_e4) FROM store_credit_entry e WHERE e.applies_to_uid = i.uid AND e.direction = {Redeemed}), 0),
               coalesce((SELECT sum(e.amount_e4) FROM store_credit_entry e WHERE e.applies_to_uid = i.uid AND e.direction = {Revoked}), 0),
               i.occurred_at_utc,
               (SELECT e.business_day FROM store_credit_entry e WHERE e.applies_to_uid = i.uid AND e.direction = {Issued} LIMIT 1),
               (SELECT e.user_uid FROM store_credit_entry e WHERE e.applies_to_uid = i.uid AND e.direction = {Issued} LIMIT 1),
               i.expires_at,
               coalesce((SELECT e.note FROM store_credit_entry e WHERE e.applies_to_uid = i.uid AND e.direction = {(int)StoreCreditDirection.Changed}
                         ORDER BY e.occurred_at_utc DESC, e.uid DESC LIMIT 1), ''),
               EXISTS (SELECT 1 FROM store_credit_entry e WHERE e.applies_to_uid = i.uid AND e.direction = {Revoked})
        FROM store_credit_issue i
        """);

    private readonly DatastoreWriter writer;
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly BusinessDayCalendar calendar;
    private readonly Currency currency;
    /// <summary>
    /// Stamped on every entry written here and used to open the journal operations.
    /// </summary>
    private readonly int deviceOrdinal;

    public SqliteStoreCreditVoucherStore(
        DatastoreWriter writer,
        OperationJournal journal,
        OplogWriter oplog,
        IIdGenerator ids,
        IClock clock,
        Func<TimeConfidence> confidence,
        BusinessDayCalendar calendar,
        Currency currency,
        Guid branchUid,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(calendar);
        this.writer = writer;
        this.journal = journal;
        this.oplog = oplog;
        this.ids = ids;
        this.clock = clock;
        this.calendar = calendar;
        this.currency = currency;
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <summary>Every voucher, newest first, with its standing at <paramref name="now"/>.</summary>
    public IReadOnlyList<StoreCreditVoucher> List(DateTimeOffset now) => writer.Read(connection => CatalogRead.Many(connection,
        VoucherSql + " ORDER BY i.occurred_at_utc DESC, i.uid DESC;",
        statement => ReadVoucher(statement, now)));

    /// <summary>What vouchers paid for in sales between the two instants, the second excluded.</summary>
    public Money RedeemedBetween(DateTimeOffset from, DateTimeOffset toExclusive) => writer.Read(connection =>
        CatalogRead.One(connection, FormattableString.Invariant($"""
            SELECT coalesce(sum(amount_e4), 0) FROM store_credit_entry
            WHERE direction = {Redeemed} AND occurred_at_utc >= ?1 AND occurred_at_utc < ?2;
            """),
            statement =>
            {
                // Both bounds become microseconds to compare with the stored occurred_at_utc
                // integers. The upper bound is excluded, so consecutive windows such as one day
                // and the next never count the same redemption twice.
                sqlite3_bind_int64(statement, 1, StoreCreditRows.Micros(from));
                sqlite3_bind_int64(statement, 2, StoreCreditRows.Micros(toExclusive));
            },
            statement => Money.FromScaledUnits(sqlite3_column_int64(statement, 0), currency)));

    /// <inheritdoc />
    public StoreCreditVoucherDetail? Detail(Guid issueUid, DateTimeOffset now) => writer.Read(connection =>
    {
        // The header is read first, and an unknown uid returns null before any entry query runs.
        var voucher = CatalogRead.One(connection, VoucherSql + " WHERE i.uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, issueUid),
            statement => ReadVoucher(statement, now));
        if (voucher is null)
        {
            return null;
        }

        // Entries come oldest first, with the uid breaking ties between entries written in the
        // same microsecond. Null uids become Guid.Empty and null texts become empty strings.
        var entries = CatalogRead.Many(connection, """
            SELECT uid, occurred_at_utc, direction, amount_e4, coalesce(document_number, ''), user_uid, coalesce(reason, ''),
                   expires_before, expires_after, holder_before, holder_uid, coalesce(note, '')
            FROM store_credit_entry WHERE applies_to_uid = ?1 ORDER BY occurred_at_utc, uid;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, issueUid),
            statement => new StoreCreditVoucherEntry(
                CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
                SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 1)),
                (StoreCreditDirection)sqlite3_column_int(statement, 2),
                Money.FromScaledUnits(sqlite3_column_int64(statement, 3), currency),
                sqlite3_column_text(statement, 4).utf8_to_string() ?? string.Empty,
                CatalogRead.NullableUid(statement, 5) ?? Guid.Empty,
                sqlite3_column_text(statement, 6).utf8_to_string() ?? string.Empty,
                SecurityRowStamp.ReadNullableInstant(statement, 7),
                SecurityRowStamp.ReadNullableInstant(statement, 8),
                CatalogRead.NullableUid(statement, 9) ?? Guid.Empty,
                CatalogRead.NullableUid(statement, 10) ?? Guid.Empty,
                sqlite3_column_text(statement, 11).utf8_to_string() ?? string.Empty));
        return new StoreCreditVoucherDetail(voucher, entries);
    });

    /// <summary>The voucher printed under <paramref name="number"/>, or null when none is.</summary>
    public StoreCreditVoucher? FindByNumber(string number, DateTimeOffset now)
    {
        // Blank numbers return null without touching the database.
        if (string.IsNullOrWhiteSpace(number))
        {
            return null;
        }

        // The number is trimmed and matched case-insensitively. When several issues share it, only
        // the newest is returned.
        return writer.Read(connection => CatalogRead.One(connection,
            VoucherSql + " WHERE i.document_number = ?1 COLLATE NOCASE ORDER BY i.occurred_at_utc DESC LIMIT 1;",
            statement => sqlite3_bind_text(statement, 1, number.Trim()),
            statement => ReadVoucher(statement, now)));
    }

    /// <summary>
    /// Releases what is left on the voucher with one revoke entry. Refused when the voucher is
    /// unknown, already revoked, has nothing left, or its balance moved from what the caller saw.
    /// </summary>
    public async Task<StoreCreditVoucherChange> RevokeAsync(RevokeStoreCreditVoucher request, Guid userUid, CancellationToken cancellationToken)
    {
        // The time is read once, so the journal, the business day, the entry stamp and the status
        // check all use the same instant.
        var zero = Money.Zero(currency);
        var now = clock.Effective;
        // The operation is opened before the write so that Journalled can abandon it whatever the
        // outcome.
        var operation = journal.Open(deviceOrdinal, OplogEntityKind.StoreCreditEntry, now);
        var day = calendar.DayOf(now);
        return await Journalled(operation, now, writer.Submit(connection => InTransaction(connection, () =>
        {
            // The voucher is re-read inside the transaction, so these checks see the state as it
            // stands while the write lock is held.
            var current = Current(connection, request.IssueUid, now);
            if (current is null)
            {
                return StoreCreditVoucherChange.Refused(StoreCreditVoucherVerdict.Unknown, zero);
            }

            // This is checked before the balance because a revoked voucher keeps the Revoked
            // status even when something is left on it.
            if (current.Status == StoreCreditVoucherStatus.Revoked)
            {
                return StoreCreditVoucherChange.Refused(StoreCreditVoucherVerdict.AlreadyRevoked, zero);
            }

            // Left is clamped at zero, so an overdrawn voucher is refused here too.
            if (current.Left.ScaledUnits <= 0)
            {
                return StoreCreditVoucherChange.Refused(StoreCreditVoucherVerdict.NothingLeft, zero);
            }

            // An optimistic check. If the caller saw 500000 scaled units but a redemption
            // meanwhile left 300000, the revoke is refused as Moved rather than releasing an
            // amount the caller never confirmed.
            if (current.Left.ScaledUnits != request.ExpectedLeft.ScaledUnits)
            {
                return StoreCreditVoucherChange.Refused(StoreCreditVoucherVerdict.Moved, zero);
            }

            var entryUid = ids.NewId();
            // The entry releases exactly current.Left, so afterwards issued − redeemed − released
            // is zero. For example, 1000000 issued and 300000 redeemed gives a revoke of 700000.
            FinalisationTransaction.Write(connection, StoreCreditRows.Entry(
                entryUid, request.IssueUid, StoreCreditDirection.Revoked, current.Left, request.IssueUid, current.Number,
                userUid, day, deviceOrdinal, now));
            // The StoreCreditRows.Entry call carries no reason, so the reason is set on the new
            // row in the same transaction.
            SecurityRowStamp.Execute(connection, "UPDATE store_credit_entry SET reason = ?2 WHERE uid = ?1;", statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, entryUid);
                sqlite3_bind_text(statement, 2, request.Reason ?? string.Empty);
            });
            // Queued inside the transaction, so the oplog record commits or rolls back together
            // with the entry.
            StoreCreditReplication.Queue(connection, oplog, ids, operation, entryUid, now, deviceOrdinal);
            // Returns the new entry's uid and the amount that was released.
            return new StoreCreditVoucherChange(StoreCreditVoucherVerdict.Done, entryUid, current.Left);
        }), cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves the voucher to another holder, expiry or note with one change entry that keeps the
    /// before and after; the issue itself carries the new holder and expiry for redemption.
    /// </summary>
    public async Task<StoreCreditVoucherChange> EditAsync(EditStoreCreditVoucher request, Guid userUid, CancellationToken cancellationToken)
    {
        var zero = Money.Zero(currency);
        var now = clock.Effective;
        var operation = journal.Open(deviceOrdinal, OplogEntityKind.StoreCreditEntry, now);
        var day = calendar.DayOf(now);
        return await Journalled(operation, now, writer.Submit(connection => InTransaction(connection, () =>
        {
            var current = Current(connection, request.IssueUid, now);
            if (current is null)
            {
                return StoreCreditVoucherChange.Refused(StoreCreditVoucherVerdict.Unknown, zero);
            }

            if (current.Status == StoreCreditVoucherStatus.Revoked)
            {
                return StoreCreditVoucherChange.Refused(StoreCreditVoucherVerdict.AlreadyRevoked, zero);
            }

            // A null note counts as empty, matching the coalesce in VoucherSql, so switching
            // between null and empty is no change.
            var note = request.Note ?? string.Empty;
            // The note is compared ordinally, so a change of case alone counts as an edit.
            if (current.HolderUid == request.HolderUid && current.ExpiresAtUtc == request.ExpiresAtUtc
                && string.Equals(current.Note, note, StringComparison.Ordinal))
            {
                // An edit that changes nothing is refused and writes no entry.
                return StoreCreditVoucherChange.Refused(StoreCreditVoucherVerdict.NothingChanged, zero);
            }

            var entryUid = ids.NewId();
            // The amount is 0, so a Changed entry never affects the redeemed or revoked sums.
            // Parameter ?2 fills both customer_uid and holder_uid, and ?4 fills both document_uid
            // and applies_to_uid. The before values come from current, so the entry records both
            // sides of the edit. The new note becomes the voucher's note because VoucherSql takes
            // the latest Changed entry.
            SecurityRowStamp.Execute(connection, """
                INSERT INTO store_credit_entry (
                  uid, customer_uid, direction, amount_e4, document_uid, document_number, occurred_at_utc, applies_to_uid,
                  user_uid, business_day, device_ordinal, reason, holder_uid, note, holder_before, expires_before, expires_after)
                VALUES (?1, ?2, ?3, 0, ?4, ?5, ?6, ?4, ?7, ?8, ?9, ?10, ?2, ?11, ?12, ?13, ?14);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, entryUid);
                    SecurityRowStamp.BindUid(statement, 2, request.HolderUid);
                    sqlite3_bind_int(statement, 3, (int)StoreCreditDirection.Changed);
                    SecurityRowStamp.BindUid(statement, 4, request.IssueUid);
                    sqlite3_bind_text(statement, 5, current.Number);
                    sqlite3_bind_int64(statement, 6, StoreCreditRows.Micros(now));
                    SecurityRowStamp.BindUid(statement, 7, userUid);
                    sqlite3_bind_int(statement, 8, day.DayNumber);
                    sqlite3_bind_int(statement, 9, deviceOrdinal);
                    sqlite3_bind_text(statement, 10, request.Reason ?? string.Empty);
                    sqlite3_bind_text(statement, 11, note);
                    SecurityRowStamp.BindUid(statement, 12, current.HolderUid);
                    SecurityRowStamp.BindNullableInstant(statement, 13, current.ExpiresAtUtc);
                    SecurityRowStamp.BindNullableInstant(statement, 14, request.ExpiresAtUtc);
                });
            // The issue row carries the holder and expiry that later reads and ReadVoucher's Ended
            // check use. A null expiry clears it.
            SecurityRowStamp.Execute(connection, "UPDATE store_credit_issue SET customer_uid = ?2, expires_at = ?3 WHERE uid = ?1;", statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, request.IssueUid);
                SecurityRowStamp.BindUid(statement, 2, request.HolderUid);
                if (request.ExpiresAtUtc is { } ends)
                {
                    sqlite3_bind_int64(statement, 3, StoreCreditRows.Micros(ends));
                }
                else
                {
                    sqlite3_bind_null(statement, 3);
                }
            });
            StoreCreditReplication.Queue(connection, oplog, ids, operation, entryUid, now, deviceOrdinal);
            // An edit moves no money, so the balance it reports is the unchanged current.Left.
            return new StoreCreditVoucherChange(StoreCreditVoucherVerdict.Done, entryUid, current.Left);
        }), cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Abandons the journalled operation when the change was refused or failed, so it is not left open.</summary>
    private async Task<StoreCreditVoucherChange> Journalled(OpenOperation operation, DateTimeOffset now, Task<StoreCreditVoucherChange> write)
    {
        try
        {
            var change = await write.ConfigureAwait(false);
            // A refusal returns normally from InTransaction, so its transaction commits having
            // written nothing. Only the journal operation still needs undoing.
            if (!change.Applied)
            {
                journal.Abandon(operation, now);
            }

            return change;
        }
        catch
        {
            // Whatever failed, whether the submission or the transaction, the operation is
            // abandoned and the exception still propagates.
            journal.Abandon(operation, now);
            throw;
        }
    }

    /// <summary>
    /// This is the same query as Detail's header, run on the connection of the open write
    /// transaction.
    /// </summary>
    private StoreCreditVoucher? Current(DatastoreConnection connection, Guid issueUid, DateTimeOffset now) =>
        CatalogRead.One(connection, VoucherSql + " WHERE i.uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, issueUid),
            statement => ReadVoucher(statement, now));

    private StoreCreditVoucher ReadVoucher(sqlite3_stmt statement, DateTimeOffset now)
    {
        var issued = sqlite3_column_int64(statement, 3);
        var redeemed = sqlite3_column_int64(statement, 4);
        var released = sqlite3_column_int64(statement, 5);
        // Left can be negative. With 1000000 issued and 1200000 redeemed it is −200000: the
        // reported Left is clamped to 0 and the 200000 excess goes in the last argument.
        var left = issued - redeemed - released;
        var issuedAt = SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 6));
        var expires = SecurityRowStamp.ReadNullableInstant(statement, 9);
        // The precedence is revoked, then used up, then ended, then active. An expiry equal to now
        // already counts as Ended, and a used-up voucher reads UsedUp even after its expiry.
        var status = sqlite3_column_int(statement, 11) != 0 ? StoreCreditVoucherStatus.Revoked
            : left <= 0 ? StoreCreditVoucherStatus.UsedUp
            : expires is { } ends && ends <= now ? StoreCreditVoucherStatus.Ended
            : StoreCreditVoucherStatus.Active;
        return new StoreCreditVoucher(
            CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
            sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
            CatalogRead.NullableUid(statement, 2) ?? Guid.Empty,
            Money.FromScaledUnits(issued, currency),
            Money.FromScaledUnits(redeemed, currency),
            Money.FromScaledUnits(released, currency),
            Money.FromScaledUnits(Math.Max(0L, left), currency),
            issuedAt,
            SecurityRowStamp.ReadNullableInt(statement, 7) is { } day ? DateOnly.FromDayNumber(day) : calendar.DayOf(issuedAt),
            CatalogRead.NullableUid(statement, 8) ?? Guid.Empty,
            expires,
            sqlite3_column_text(statement, 10).utf8_to_string() ?? string.Empty,
            status,
            left < 0 ? Money.FromScaledUnits(-left, currency) : null);
    }

    /// <summary>
    /// BEGIN IMMEDIATE takes the write lock at the start, so the read in Current and the writes
    /// after it cannot interleave with another writer. A normal return commits, refusals included,
    /// and any exception rolls back and rethrows.
    /// </summary>
    private static T InTransaction<T>(DatastoreConnection connection, Func<T> work)
    {
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            var result = work();
            SqliteCall.Execute(connection.Handle, "COMMIT;");
            return result;
        }
        catch
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }
    }
}
