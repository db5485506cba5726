/*
 * Pays out customer credit and voids such payouts in a SQLite datastore. RefundAsync runs its
 * cheap checks first, outside any write: the amount, a replay by client key, the customer, the
 * money account, the drawer and the numbering series. Only then does it open a journal operation
 * and submit one BEGIN IMMEDIATE transaction. That transaction rechecks the credit held, allocates
 * the number, calls Write for every leg, appends an audit entry and queues replication. VoidAsync
 * finds an unreversed refund and passes a mirrored row through the same Write with its sides
 * swapped. Both methods wrap the transaction in Journalled, which abandons the operation unless
 * the verdict is Recorded.
 */
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Numbering;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Documents;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Customers;

/// <summary>
/// Pays a customer back credit the shop holds for them, in <c>customer_refund</c>: the customer's
/// account debited by the amount (<c>party_ledger</c>), the money leaving the named account
/// (<c>financial_ledger</c>, receivable against the account) and, for cash, the drawer
/// (<c>cash_movement</c>) - one transaction, numbered in the customer-refund series, journalled and
/// logged for the branch network. A void is a second row that names the first and puts every leg
/// back. A request carrying a client key already written is answered with that refund, replayed.
/// </summary>
[EditionFeature(Feature.CustomerCredit)]
public sealed class CustomerRefundWriter : ICustomerRefundWriter
{
    private const string RefundColumns =
        "uid, document_number, customer_uid, amount_e4, account_code, account_uid, cash_movement_uid, session_uid, register_uid";

    /// <summary>
    /// Reads run through Read; each write here goes through Submit, and the submitted work is
    /// always wrapped in InTransaction.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly INumberingSeriesStore series;
    private readonly ICustomerStore customers;
    private readonly IIdGenerator ids;
    private readonly BusinessDayCalendar calendar;
    private readonly AuditTerminal terminal;
    /// <summary>
    /// Returns the open drawer session, or Guid.Empty when none is open; an empty result refuses a
    /// cash refund and drops the cash leg of a void.
    /// </summary>
    private readonly Func<Guid> openSessionUid;
    /// <summary>
    /// Given a session uid, gives the cash that drawer should hold; a cash refund larger than this
    /// is refused.
    /// </summary>
    private readonly Func<Guid, Money> expectedCash;
    /// <summary>
    /// Maps an account code to its money account uid when the request names none; null ends in
    /// AccountRequired.
    /// </summary>
    private readonly Func<int, Guid?> accountFor;
    private readonly Currency currency;
    private readonly Guid branchUid;
    /// <summary>
    /// Null when this device has no register; then no cash_movement row is written and the register
    /// column is bound as NULL.
    /// </summary>
    private readonly Guid? registerUid;
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    /// <summary>
    /// Built in the constructor from clock, confidence and the device ordinal; each write takes its
    /// timestamps from it.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public CustomerRefundWriter(
        DatastoreWriter writer,
        INumberingSeriesStore series,
        ICustomerStore customers,
        IIdGenerator ids,
        IClock clock,
        Func<TimeConfidence> confidence,
        BusinessDayCalendar calendar,
        AuditTerminal terminal,
        Func<Guid> openSessionUid,
        Func<Guid, Money> expectedCash,
        Func<int, Guid?> accountFor,
        Currency currency,
        Guid branchUid,
        Guid? registerUid,
        OperationJournal journal,
        OplogWriter oplog)
    {
        // clock and confidence are not checked here; they are handed straight to SecurityRowStamp.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentNullException.ThrowIfNull(openSessionUid);
        ArgumentNullException.ThrowIfNull(expectedCash);
        ArgumentNullException.ThrowIfNull(accountFor);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        this.writer = writer;
        this.series = series;
        this.customers = customers;
        this.ids = ids;
        this.calendar = calendar;
        this.terminal = terminal;
        this.openSessionUid = openSessionUid;
        this.expectedCash = expectedCash;
        this.accountFor = accountFor;
        this.currency = currency;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.journal = journal;
        this.oplog = oplog;
        stamp = new SecurityRowStamp(clock, confidence, terminal.DeviceOrdinal);
    }

    /// <inheritdoc />
    public async Task<CustomerRefundOutcome> RefundAsync(Guid actorUid, RefundCustomerCredit request, CancellationToken cancellationToken = default)
    {
        var amount = request.Amount;
        // This check comes before the client-key lookup, so a request with a non-positive amount
        // is refused even if its key was already written.
        if (amount.ScaledUnits <= 0)
        {
            return Refused(CustomerRefundVerdict.AmountRequired, amount, Zero);
        }

        // The key is matched in the "N" format (32 hex digits, no hyphens), the same form Write
        // stores in client_key. A hit returns the stored refund with the replay flag set and a
        // zero limit. It skips the customer, account, drawer and credit checks, so a retried
        // request does not pay out twice.
        if (request.ClientKey is { } key && writer.Read(connection => Find(connection, "client_key = ?1", statement =>
                sqlite3_bind_text(statement, 1, key.ToString("N")))) is { } replayed)
        {
            return new CustomerRefundOutcome(CustomerRefundVerdict.Recorded, replayed.Uid, replayed.Number, replayed.Amount, Zero,
                default, true, replayed.CustomerUid);
        }

        if (customers.Find(request.CustomerUid) is null)
        {
            return Refused(CustomerRefundVerdict.UnknownCustomer, amount, Zero);
        }

        // An explicit AccountUid takes precedence over the code lookup, yet a zero AccountCode is
        // still refused, because the code is the account the journal posts to.
        var accountUid = request.AccountUid ?? accountFor(request.AccountCode);
        if (accountUid is not { } account || request.AccountCode == 0)
        {
            return Refused(CustomerRefundVerdict.AccountRequired, amount, Zero);
        }

        // Only the cash account code involves the drawer. With no open session the drawer is
        // reported as zero. Example: a drawer expected to hold 50.00 and a request for 60.00 gives
        // DrawerCannotCover with limit 50.00.
        var isCash = request.AccountCode == MoneyAccountKeys.CodeOf(MoneyAccountKeys.Cash);
        var session = isCash ? openSessionUid() : Guid.Empty;
        if (isCash)
        {
            var drawer = session == Guid.Empty ? Zero : expectedCash(session);
            if (session == Guid.Empty || drawer < amount)
            {
                return Refused(CustomerRefundVerdict.DrawerCannotCover, amount, drawer);
            }
        }

        // A missing definition or one that fails TryBuild is refused before any journal operation
        // is opened, so nothing needs abandoning.
        var definition = NumberingSeriesResolver.Resolve(series, NumberedDocumentType.CustomerRefund, branchUid, registerUid);
        if (definition is null || !definition.TryBuild(out var numbering, out _))
        {
            return Refused(CustomerRefundVerdict.NoNumberingSeries, amount, Zero);
        }

        // One set of timestamps serves the refund row, ledger entry, journal rows, audit entry and
        // cash movement, and the business day comes from the calendar.
        var timestamps = stamp.Take();
        var day = calendar.DayOf(timestamps.OccurredAtUtc);
        // The operation is opened outside the transaction; Journalled abandons it when the write
        // refuses or throws.
        var operation = journal.Open(terminal.DeviceOrdinal, OplogEntityKind.CustomerRefund, timestamps.OccurredAtUtc);
        return await Journalled(operation, timestamps.OccurredAtUtc, writer.Submit(connection => InTransaction(connection, () =>
        {
            // Credit held is read after BEGIN IMMEDIATE, so two refunds for the same customer
            // cannot both spend one balance. Example: with 30.00 held, 20.00 passes, while 40.00
            // gives ExceedsCredit with limit 30.00.
            var held = CreditHeld(connection, request.CustomerUid);
            if (held.ScaledUnits <= 0)
            {
                return Refused(CustomerRefundVerdict.NoCreditHeld, amount, held);
            }

            if (amount > held)
            {
                return Refused(CustomerRefundVerdict.ExceedsCredit, amount, held);
            }

            // The counter store is built on this same connection, so the allocation happens only
            // once both credit checks have passed.
            var allocation = new NumberingAllocator(new SqliteNumberingCounterStore(connection, terminal.DeviceOrdinal))
                .Allocate(numbering, timestamps.OccurredAtUtc, calendar);
            // Fresh ids go to the refund, its party-ledger entry and, for cash only, the cash
            // movement; the session is kept only for cash. ReversesUid and VoidReason are null on
            // an original refund.
            var refund = new RefundRow(ids.NewId(), allocation.DocumentNumber, definition.Uid, allocation.Number, request.CustomerUid,
                amount, request.MethodName ?? string.Empty, request.AccountCode, account, request.Reference ?? string.Empty,
                request.Note ?? string.Empty, ids.NewId(), isCash ? ids.NewId() : null, isCash ? session : null, null, null,
                request.ClientKey, actorUid, request.ApprovedBy, operation.Key.Value);
            // A refund debits the customer's party-ledger account, lowering credit held, and moves
            // cash Out of the drawer.
            Write(connection, refund, LedgerEntryType.Refund, debit: amount, credit: Zero, CashDirection.Out, timestamps, day,
                Journal(request.AccountCode, account, amount, reverse: false));
            // The audit entry logs credit held before and after, for example 30.00 then 10.00 for
            // a 20.00 refund. A missing approver or register is passed as Guid.Empty.
            DocumentAudit.Append(connection, ids, terminal, timestamps, actorUid, request.ApprovedBy ?? Guid.Empty, branchUid,
                registerUid ?? Guid.Empty, AuditAction.SaleRefunded, AuditEntityType.PartyLedgerEntry, refund.LedgerEntryUid,
                AuditValue.FromMoney(held), AuditValue.FromMoney(held - amount), refund.Number);
            // Queued on the same connection inside the transaction, so the replication item
            // commits or rolls back with the refund.
            CustomerRefundReplication.Queue(connection, oplog, ids, operation, refund.Uid, timestamps.OccurredAtUtc, terminal.DeviceOrdinal);
            // The limit carries the credit held before the payout, and the replay flag is false.
            return new CustomerRefundOutcome(CustomerRefundVerdict.Recorded, refund.Uid, refund.Number, amount, held, default, false,
                request.CustomerUid);
        }), cancellationToken)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<CustomerRefundOutcome> VoidAsync(Guid actorUid, VoidCustomerRefund request, CancellationToken cancellationToken = default)
    {
        // A void needs a non-blank reason; it is stored trimmed.
        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            return Refused(CustomerRefundVerdict.ReasonRequired, Zero, Zero);
        }

        var timestamps = stamp.Take();
        var day = calendar.DayOf(timestamps.OccurredAtUtc);
        // The session is read once before the transaction; unlike a refund, a void does not need
        // an open drawer.
        var session = openSessionUid();
        var operation = journal.Open(terminal.DeviceOrdinal, OplogEntityKind.CustomerRefund, timestamps.OccurredAtUtc);
        return await Journalled(operation, timestamps.OccurredAtUtc, writer.Submit(connection => InTransaction(connection, () =>
        {
            // Only rows that are not reversals themselves can be voided, so a void cannot be
            // voided.
            var original = Find(connection, "uid = ?1 AND reverses_uid IS NULL", statement => SecurityRowStamp.BindUid(statement, 1, request.RefundUid));
            if (original is null)
            {
                return Refused(CustomerRefundVerdict.UnknownRefund, Zero, Zero);
            }

            // Checked inside the transaction, so two concurrent voids of one refund cannot both be
            // written.
            if (Find(connection, "reverses_uid = ?1", statement => SecurityRowStamp.BindUid(statement, 1, request.RefundUid)) is not null)
            {
                return Refused(CustomerRefundVerdict.AlreadyVoided, original.Amount, Zero);
            }

            // Cash paid out comes back into the drawer that is open now; with none open the cash
            // leg stays with the money account alone.
            var cashBack = original.CashMovementUid is not null && session != Guid.Empty && registerUid is not null;
            // The reversal keeps the original's document number, series, customer, amount,
            // account, method, reference and note. ClientKey is cleared so a replay lookup never
            // returns the void.
            var reversal = original with
            {
                Uid = ids.NewId(),
                LedgerEntryUid = ids.NewId(),
                CashMovementUid = cashBack ? ids.NewId() : null,
                SessionUid = cashBack ? session : null,
                ReversesUid = original.Uid,
                VoidReason = request.Reason.Trim(),
                ClientKey = null,
                UserUid = actorUid,
                ApproverUid = null,
                OperationUid = operation.Key.Value,
            };
            // Sides are swapped: the party ledger is credited, restoring the customer's credit,
            // cash comes In, and the journal is built with reverse true.
            Write(connection, reversal, LedgerEntryType.Refund, debit: Zero, credit: original.Amount, CashDirection.In, timestamps, day,
                Journal(original.AccountCode, original.AccountUid, original.Amount, reverse: true));
            // The audit entry records the refunded amount going to zero with the trimmed reason;
            // the approver is always Guid.Empty for a void.
            DocumentAudit.Append(connection, ids, terminal, timestamps, actorUid, Guid.Empty, branchUid, registerUid ?? Guid.Empty,
                AuditAction.PartyLedgerAdjusted, AuditEntityType.PartyLedgerEntry, reversal.LedgerEntryUid,
                AuditValue.FromMoney(original.Amount), AuditValue.FromMoney(Zero), reversal.VoidReason);
            CustomerRefundReplication.Queue(connection, oplog, ids, operation, reversal.Uid, timestamps.OccurredAtUtc, terminal.DeviceOrdinal);
            // Returns the reversal's uid but the original's number and amount.
            return new CustomerRefundOutcome(CustomerRefundVerdict.Recorded, reversal.Uid, original.Number, original.Amount, Zero,
                default, false, original.CustomerUid);
        }), cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// A new zero in the writer's currency on each read.
    /// </summary>
    private Money Zero => Money.Zero(currency);

    /// <summary>
    /// Each refusal carries an empty uid and number, replay false, and the amount and limit the
    /// caller can show.
    /// </summary>
    private CustomerRefundOutcome Refused(CustomerRefundVerdict verdict, Money amount, Money limit) =>
        new(verdict, Guid.Empty, string.Empty, amount, limit, default, false, Guid.Empty);

    /// <summary>The receivable (1200) against the money account: debited on a refund, credited back on its void.</summary>
    private LedgerJournal Journal(int accountCode, Guid accountUid, Money amount, bool reverse) => new(
    [
        reverse ? new LedgerPosting(1200, Zero, amount) : new LedgerPosting(1200, amount, Zero),
        reverse ? new LedgerPosting(accountCode, amount, Zero, AccountUid: accountUid) : new LedgerPosting(accountCode, Zero, amount, AccountUid: accountUid),
    ]);

    /// <summary>What the shop holds for the customer: their account's credits beyond its debits.</summary>
    private Money CreditHeld(DatastoreConnection connection, Guid customerUid) => Money.FromScaledUnits(
        CatalogRead.One(connection, """
            SELECT coalesce(sum(credit_e4), 0) - coalesce(sum(debit_e4), 0) FROM party_ledger WHERE party_kind = ?1 AND party_uid = ?2;
            """,
            statement =>
            {
                // The party-kind filter keeps supplier entries out of the sum.
                sqlite3_bind_int(statement, 1, (int)PartyKind.Customer);
                SecurityRowStamp.BindUid(statement, 2, customerUid);
            },
            statement => sqlite3_column_int64(statement, 0)),
        currency);

    /// <summary>
    /// Appends the caller's where clause to a fixed select and takes the first row; bind fills its
    /// parameters. ReversesUid, VoidReason, ClientKey and OperationUid are not selected and come
    /// back null. Null uid columns other than cash movement, session and approver read as
    /// Guid.Empty.
    /// </summary>
    private RefundRow? Find(DatastoreConnection connection, string where, Action<sqlite3_stmt> bind) =>
        CatalogRead.One(connection, """
            SELECT uid, document_number, series_uid, business_number, customer_uid, amount_e4, method_name, account_code, account_uid,
                   reference, note, ledger_entry_uid, cash_movement_uid, session_uid, user_uid, approver_uid
            FROM customer_refund WHERE
            """ + " " + where + " LIMIT 1;",
            bind,
            statement => new RefundRow(
                CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
                sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
                CatalogRead.NullableUid(statement, 2) ?? Guid.Empty,
                sqlite3_column_int64(statement, 3),
                CatalogRead.NullableUid(statement, 4) ?? Guid.Empty,
                Money.FromScaledUnits(sqlite3_column_int64(statement, 5), currency),
                sqlite3_column_text(statement, 6).utf8_to_string() ?? string.Empty,
                sqlite3_column_int(statement, 7),
                CatalogRead.NullableUid(statement, 8) ?? Guid.Empty,
                sqlite3_column_text(statement, 9).utf8_to_string() ?? string.Empty,
                sqlite3_column_text(statement, 10).utf8_to_string() ?? string.Empty,
                CatalogRead.NullableUid(statement, 11) ?? Guid.Empty,
                CatalogRead.NullableUid(statement, 12),
                CatalogRead.NullableUid(statement, 13),
                null,
                null,
                null,
                CatalogRead.NullableUid(statement, 14) ?? Guid.Empty,
                CatalogRead.NullableUid(statement, 15),
                null));

    /// <summary>
    /// Writes every leg of one refund or reversal on the caller's connection: the customer_refund
    /// row, the party_ledger entry, the journal rows and, when a cash movement, session and
    /// register are all present, a cash_movement row. It opens no transaction itself, so it must
    /// run inside InTransaction.
    /// </summary>
    private void Write(
        DatastoreConnection connection, RefundRow refund, LedgerEntryType entryType, Money debit, Money credit, CashDirection direction,
        DocumentTimestamps timestamps, DateOnly day, LedgerJournal ledger)
    {
        SecurityRowStamp.Execute(connection, """
            INSERT INTO customer_refund (
              uid, document_number, series_uid, business_number, customer_uid, branch_uid, register_uid, session_uid, amount_e4,
              method_name, account_code, account_uid, reference, note, ledger_entry_uid, cash_movement_uid, reverses_uid, void_reason,
              client_key, user_uid, approver_uid, business_day, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id,
              mono_ticks, time_confidence, operation_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21, ?22,
              ?23, ?24, ?25, ?26, ?27, ?28, ?29);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, refund.Uid);
                sqlite3_bind_text(statement, 2, refund.Number);
                // An empty series uid is stored as NULL.
                CatalogRead.BindNullableUid(statement, 3, refund.SeriesUid == Guid.Empty ? null : refund.SeriesUid);
                sqlite3_bind_int64(statement, 4, refund.SeriesNumber);
                SecurityRowStamp.BindUid(statement, 5, refund.CustomerUid);
                SecurityRowStamp.BindUid(statement, 6, branchUid);
                CatalogRead.BindNullableUid(statement, 7, registerUid);
                CatalogRead.BindNullableUid(statement, 8, refund.SessionUid);
                sqlite3_bind_int64(statement, 9, refund.Amount.ScaledUnits);
                sqlite3_bind_text(statement, 10, refund.MethodName);
                sqlite3_bind_int(statement, 11, refund.AccountCode);
                SecurityRowStamp.BindUid(statement, 12, refund.AccountUid);
                sqlite3_bind_text(statement, 13, refund.Reference);
                sqlite3_bind_text(statement, 14, refund.Note);
                SecurityRowStamp.BindUid(statement, 15, refund.LedgerEntryUid);
                CatalogRead.BindNullableUid(statement, 16, refund.CashMovementUid);
                CatalogRead.BindNullableUid(statement, 17, refund.ReversesUid);
                if (refund.VoidReason is null)
                {
                    sqlite3_bind_null(statement, 18);
                }
                else
                {
                    sqlite3_bind_text(statement, 18, refund.VoidReason);
                }

                if (refund.ClientKey is { } key)
                {
                    sqlite3_bind_text(statement, 19, key.ToString("N"));
                }
                else
                {
                    sqlite3_bind_null(statement, 19);
                }

                SecurityRowStamp.BindUid(statement, 20, refund.UserUid);
                CatalogRead.BindNullableUid(statement, 21, refund.ApproverUid);
                sqlite3_bind_int(statement, 22, day.DayNumber);
                // Fills the device and time columns 23 through 28, leaving parameter 29 for the
                // operation.
                SaleDocumentRows.BindDeviceAndTime(statement, 23, terminal.DeviceOrdinal, timestamps);
                CatalogRead.BindNullableUid(statement, 29, refund.OperationUid);
            });

        SecurityRowStamp.Execute(connection, """
            INSERT INTO party_ledger (
              uid, party_kind, party_uid, entry_type, document_type, document_uid, document_number,
              description, debit_e4, credit_e4, branch_uid, user_uid, device_ordinal, occurred_at_utc,
              sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, refund.LedgerEntryUid);
                sqlite3_bind_int(statement, 2, (int)PartyKind.Customer);
                SecurityRowStamp.BindUid(statement, 3, refund.CustomerUid);
                sqlite3_bind_int(statement, 4, (int)entryType);
                sqlite3_bind_int(statement, 5, (int)NumberedDocumentType.CustomerRefund);
                SecurityRowStamp.BindUid(statement, 6, refund.Uid);
                sqlite3_bind_text(statement, 7, refund.Number);
                // A reversal's description is its void reason; an original's is its note.
                sqlite3_bind_text(statement, 8, refund.VoidReason ?? refund.Note);
                sqlite3_bind_int64(statement, 9, debit.ScaledUnits);
                sqlite3_bind_int64(statement, 10, credit.ScaledUnits);
                SecurityRowStamp.BindUid(statement, 11, branchUid);
                SecurityRowStamp.BindUid(statement, 12, refund.UserUid);
                SaleDocumentRows.BindDeviceAndTime(statement, 13, terminal.DeviceOrdinal, timestamps);
            });

        // One fresh id per journal line; each row is written on the same connection.
        foreach (var row in LedgerRows.For(ledger, [.. ledger.Lines.Select(_ => ids.NewId())], NumberedDocumentType.CustomerRefund,
            refund.Uid, branchUid, terminal.DeviceOrdinal, timestamps.OccurredAtUtc, day, timestamps.SystemClockUtc,
            timestamps.Monotonic, timestamps.Confidence))
        {
            FinalisationTransaction.Write(connection, row);
        }

        // A cash refund always has both uids; a void has them only when cashBack held. Without a
        // register, no drawer row is written.
        if (refund.CashMovementUid is { } cash && refund.SessionUid is { } session && registerUid is { } register)
        {
            SecurityRowStamp.Execute(connection, """
                INSERT INTO cash_movement (uid, branch_uid, register_uid, session_uid, direction, amount_e4, reason, note, user_uid,
                  approver_uid, reverses_uid, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, NULL, ?11, ?12, ?13, ?14, ?15, ?16);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, cash);
                    SecurityRowStamp.BindUid(statement, 2, branchUid);
                    SecurityRowStamp.BindUid(statement, 3, register);
                    SecurityRowStamp.BindUid(statement, 4, session);
                    sqlite3_bind_int(statement, 5, (int)direction);
                    sqlite3_bind_int64(statement, 6, refund.Amount.ScaledUnits);
                    // The reason is fixed text and the note holds the refund number, linking the
                    // drawer row to its document.
                    sqlite3_bind_text(statement, 7, "customer refund");
                    sqlite3_bind_text(statement, 8, refund.Number);
                    SecurityRowStamp.BindUid(statement, 9, refund.UserUid);
                    CatalogRead.BindNullableUid(statement, 10, refund.ApproverUid);
                    // Here the instance stamp binds device and time, starting at parameter 11.
                    stamp.BindDeviceAndTime(statement, 11, timestamps);
                });
        }
    }

    /// <summary>Abandons the journalled operation when the refund was refused or failed, so it is not left open.</summary>
    private async Task<CustomerRefundOutcome> Journalled(OpenOperation operation, DateTimeOffset now, Task<CustomerRefundOutcome> write)
    {
        try
        {
            var outcome = await write.ConfigureAwait(false);
            // A refusal returns normally from the work, so InTransaction commits a transaction
            // that wrote nothing; only the journal operation is abandoned here.
            if (outcome.Verdict != CustomerRefundVerdict.Recorded)
            {
                journal.Abandon(operation, now);
            }

            return outcome;
        }
        catch
        {
            // The operation is abandoned, and the rethrow keeps the original exception for the
            // caller.
            journal.Abandon(operation, now);
            throw;
        }
    }

    /// <summary>
    /// BEGIN IMMEDIATE takes the write lock at once, so reads inside the work cannot be changed by
    /// another writer before COMMIT. A normal return commits, even for a refusal; any exception
    /// rolls back and rethrows.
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

    /// <summary>One <c>customer_refund</c> row as it is written.</summary>
    private sealed record RefundRow(
        Guid Uid, string Number, Guid SeriesUid, long SeriesNumber, Guid CustomerUid, Money Amount, string MethodName,
        int AccountCode, Guid AccountUid, string Reference, string Note, Guid LedgerEntryUid, Guid? CashMovementUid,
        Guid? SessionUid, Guid? ReversesUid, string? VoidReason, Guid? ClientKey, Guid UserUid, Guid? ApproverUid, Guid? OperationUid);
}
