/*
 * Writes a sales return and every row that goes with it, in one stock write. WriteAsync and
 * ReplaceAsync first check the settlement with CheckSettlement and turn the restock decision into
 * movements with MovementsFor; ReplaceAsync puts the plan's reversal movements ahead of them.
 * WriteWithinAsync hands those movements, and a callback, to the stock ledger writer. Inside that
 * callback BuildRows numbers the return and queues its document, line, serial, settlement,
 * store-credit, customer-account, correction, journal and audit rows, and commission rows are
 * added after it. A post-commit step then appends the oplog entry and closes any open store-credit
 * operation.
 */
using SQLitePCL;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Sales;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Sync;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// Writes a sales return: the <c>return_document</c> with its lines and settlement, the money it
/// owes back (to the customer's account, or as store credit), its restock movements, its audit and
/// oplog rows. A return may stand alone (<see cref="WriteAsync"/>), replace an earlier return
/// (<see cref="ReplaceAsync"/>), or ride an exchange's sale transaction (<see cref="BuildRows"/>).
/// </summary>
[NoEntitlementCheck("LIC-ENT-004, PC-14")]
public sealed class ReturnDocumentService : IReturnDocumentWriter, IReturnCorrectionWriter
{
    /// <summary>
    /// Writes the movements, and runs both the row-building callback and the post-commit step
    /// passed to AppendAsync; it is the only path by which WriteWithinAsync reaches the store.
    /// </summary>
    private readonly StockLedgerWriter stock;
    /// <summary>
    /// Source of fresh uids: for lines and settlement legs that arrive with an empty uid, and for
    /// ledger entries, store-credit issues, journal lines and commission rows.
    /// </summary>
    private readonly IIdGenerator ids;
    /// <summary>
    /// Its DeviceOrdinal keys the numbering counter store and stamps every row and audit entry this
    /// class writes.
    /// </summary>
    private readonly AuditTerminal terminal;
    /// <summary>
    /// Stamped on the return, the customer-account entry, the journal rows and the audit entry.
    /// </summary>
    private readonly Guid branchUid;
    /// <summary>
    /// Guid.Empty means no register: the stock context gets null and the return row stores NULL
    /// through Optional.
    /// </summary>
    private readonly Guid registerUid;
    private readonly OplogWriter oplog;

    /// <summary>
    /// Only stock, ids, terminal and oplog are null-checked; branchUid and registerUid are values
    /// and may be Guid.Empty.
    /// </summary>
    public ReturnDocumentService(
        StockLedgerWriter stock,
        IIdGenerator ids,
        AuditTerminal terminal,
        Guid branchUid,
        Guid registerUid,
        OplogWriter oplog,
        OperationJournal? operations = null)
    {
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentNullException.ThrowIfNull(oplog);
        this.stock = stock;
        this.ids = ids;
        this.terminal = terminal;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.oplog = oplog;
    }

    /// <summary>
    /// Refuses, with <see cref="ArgumentException"/>, a settlement that pays back a negative
    /// amount, pays in another currency than the return's, or pays back more than the return is
    /// worth.
    /// </summary>
    public static void CheckSettlement(ReturnDocument document, IReadOnlyList<ReturnSettlement> settlement)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(settlement);
        // Every leg must match the return total's currency. Example: on a total of 1,000,000
        // scaled units, legs of 600,000 and 400,000 pass, while 600,000 and 500,000 throw. An
        // empty settlement sums to 0 and passes, and paying back less than the total is allowed.
        var currency = document.Total.Currency;
        long paid = 0;
        foreach (var side in settlement)
        {
            // Currency is checked before sign, so a leg that is both wrong in currency and
            // negative reports the currency.
            if (side.Amount.Currency != currency)
            {
                throw new ArgumentException("A settlement pays in another currency than its return.", nameof(settlement));
            }

            if (side.Amount.ScaledUnits < 0)
            {
                throw new ArgumentException("A settlement cannot pay back a negative amount.", nameof(settlement));
            }

            // The check above has already refused negative legs, so this running sum can only
            // grow.
            paid += side.Amount.ScaledUnits;
        }

        if (paid > document.Total.ScaledUnits)
        {
            throw new ArgumentException("The settlement pays back more than the return is worth.", nameof(settlement));
        }
    }

    /// <summary>
    /// The stock movements a return's restock decision makes: one increase per restocked piece
    /// of goods, at the cost it left at.
    /// </summary>
    public static IReadOnlyList<StockMovementRequest> MovementsFor(
        ReturnDocument document, IReadOnlyList<ReturnRestock> restock)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(restock);
        var requests = new List<StockMovementRequest>(restock.Count);
        foreach (var goods in restock)
        {
            // Lines with a zero quantity or no product make no movement; a negative quantity is
            // flipped positive, because the direction is always Increase.
            if (goods.Quantity.IsZero || goods.ProductUid == Guid.Empty)
            {
                continue;
            }

            // Example: 2 boxes of 12 at a unit cost of 120.0000 per box become a cost of 10.0000
            // per base piece, rounded half up.
            requests.Add(new StockMovementRequest(
                goods.ProductUid,
                goods.LocationUid,
                goods.Quantity.IsNegative ? -goods.Quantity : goods.Quantity,
                MovementDirection.Increase,
                MovementReason.SaleReturn,
                StockSourceType.SaleReturn,
                document.Uid,
                // The restock's cost is per unit of its own quantity; the ledger takes it per base unit.
                UnitCost: goods.UnitCost.Divide(goods.Quantity.Unit.FactorToBase, RoundingMode.HalfUp),
                BatchUid: goods.BatchUid,
                SerialUid: goods.SerialUid));
        }

        // May be empty, in which case the stock write carries no movements and only the rows built
        // in the callback are written.
        return requests;
    }

    public async Task<ReturnDocument> WriteAsync(
        ReturnDocument document,
        IReadOnlyList<ReturnSettlement> settlement,
        IReadOnlyList<ReturnRestock> restock,
        ReturnWriteContext context,
        CancellationToken cancellationToken = default)
    {
        // Checking the settlement here throws ArgumentException before anything is written; a null
        // settlement or restock also throws. Guid.Empty and an empty reason mean BuildRows adds no
        // correction, mirrored-journal or undone-commission rows.
        ArgumentNullException.ThrowIfNull(document);
        CheckSettlement(document, settlement);
        var written = await WriteWithinAsync(
            document, settlement, MovementsFor(document, restock), context, Guid.Empty, string.Empty,
            cancellationToken).ConfigureAwait(false);
        return written;
    }

    public async Task<ReturnDocument> ReplaceAsync(
        ReturnCorrectionPlan plan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        CheckSettlement(plan.Replacement, plan.Settlement);
        // The reversal movements come first and the replacement's restock follows, so both go
        // through a single AppendAsync call.
        var movements = new List<StockMovementRequest>(plan.Reversal);
        movements.AddRange(MovementsFor(plan.Replacement, plan.Restock));
        // The correcting user and approver replace those in the plan's context, so the return row,
        // correction row and audit entry all name them.
        var context = plan.Context with { UserUid = plan.UserUid, ApproverUid = plan.ApproverUid };
        // The original's uid is the chain link; BuildRows uses it to copy the original's number
        // and total into return_correction and to mirror its journal.
        return await WriteWithinAsync(
            plan.Replacement, plan.Settlement, movements, context, plan.Original.Uid, plan.Reason,
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<ReturnDocument> WriteWithinAsync(
        ReturnDocument document,
        IReadOnlyList<ReturnSettlement> settlement,
        IReadOnlyList<StockMovementRequest> movements,
        ReturnWriteContext context,
        Guid chainTo,
        string chainReason,
        CancellationToken cancellationToken)
    {
        // These locals are filled inside the callback and read once AppendAsync has finished; they
        // start at the document's uid with an empty number and at DateTimeOffset.MinValue.
        var written = (Uid: document.Uid, BusinessNumber: string.Empty);
        var at = DateTimeOffset.MinValue;
        await stock.AppendAsync(
            new StockMovementContext(context.UserUid, registerUid == Guid.Empty ? null : registerUid),
            movements,
            (connection, instant) =>
            {
                var rows = new List<FinalisationRow>();
                at = instant.OccurredAtUtc;
                // An empty idempotency key maps to OperationKey.None, both here and in the oplog
                // entry after commit.
                var key = document.IdempotencyKey == Guid.Empty
                    ? OperationKey.None
                    : OperationKey.FromStoredValue(document.IdempotencyKey);
                // The document and the context are restamped with the instant the stock writer
                // chose, so the return, its ledger rows and its audit entry all carry the same
                // time and business day.
                written = BuildRows(
                    connection, document with { OccurredAtUtc = instant.OccurredAtUtc }, settlement,
                    context with { BusinessDay = instant.BusinessDay, EffectiveTime = instant.OccurredAtUtc },
                    instant, rows, chainTo, new DocumentOperation(key, null!), chainReason);
                // A return on its own takes back the sale's commission as an exchange's return does, with no goods
                // in its place; a correction gives back what the return it replaces took, and takes its own.
                if (chainTo != Guid.Empty)
                {
                    rows.AddRange(SalespersonCommission.CommissionRows.ForUndoneReturn(
                        connection, chainTo, document.Uid, ids.NewId, instant, terminal.DeviceOrdinal));
                }

                // This runs for every return, corrected or not, and passes chainTo through.
                rows.AddRange(SalespersonCommission.CommissionRows.ForExchange(
                    connection, document, 0, Guid.Empty, ids.NewId, instant, terminal.DeviceOrdinal, chainTo));

                // These rows are handed back to AppendAsync, which writes them alongside the
                // movements.
                return rows;
            },
            postCommit: (connection, instant, _) =>
            {
                // The oplog entry is appended only after commit, under the same key rule as the
                // document's operation key.
                oplog.Append(connection, OplogEntityKind.ReturnDocument, document.Uid,
                    document.IdempotencyKey == Guid.Empty ? OperationKey.None : OperationKey.FromStoredValue(document.IdempotencyKey),
                    instant.OccurredAtUtc);
                // The store-credit operation opened for this return ends with it, in its transaction.
                if (context.StoreCreditOperation is { } credit)
                    new SqliteOperationStore(connection).RecordResolution(credit.Complete(document.Uid, instant.OccurredAtUtc));
                // The post-commit step contributes no further rows.
                return [];
            },
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Only the number and the time are filled in from the write; every other field is returned
        // as the caller passed it.
        return document with { BusinessNumber = written.BusinessNumber, OccurredAtUtc = at };
    }

    /// <summary>
    /// Numbers the return inside the caller's transaction and adds its rows to
    /// <paramref name="rows"/>; the stock movements are the caller's to write. A non-empty
    /// <paramref name="chainTo"/> names the return this one replaces.
    /// </summary>
    internal (Guid Uid, string BusinessNumber) BuildRows(
        DatastoreConnection connection,
        ReturnDocument document,
        IReadOnlyList<ReturnSettlement> settlement,
        ReturnWriteContext context,
        StockMovementInstant instant,
        List<FinalisationRow> rows,
        Guid chainTo,
        DocumentOperation exchangeResolution,
        string chainReason = "")
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(rows);
        // DocumentNumber is the printed number, stored as business_number and repeated on the
        // customer-account entry and the store-credit issue; Number is the series sequence value.
        var allocation = new NumberingAllocator(new SqliteNumberingCounterStore(connection, terminal.DeviceOrdinal))
            .Allocate(context.Series, instant.OccurredAtUtc, context.Calendar);
        var number = allocation.DocumentNumber;
        var day = instant.BusinessDay;
        var timestamps = instant.Timestamps;

        // BindDeviceAndTime fills slots 23 through 28, since the next explicit bind is at 29.
        rows.Add(new(
            """
            INSERT INTO return_document (
              uid, branch_uid, register_uid, session_uid, location_uid, series_uid, business_number,
              series_number, sale_uid, sale_number, customer_uid, customer_name, reason, goods_e4, tax_e4,
              total_e4, settled_to_khata_e4, refunded_e4, refund_method, user_uid, approver_uid,
              business_day, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks,
              time_confidence, operation_uid, client_key, is_without_invoice)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19,
              ?20, ?21, ?22, ?23, ?24, ?25, ?26, ?27, ?28, ?29, ?30, ?31);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, document.Uid);
                SecurityRowStamp.BindUid(statement, 2, branchUid);
                Optional(statement, 3, registerUid);
                Optional(statement, 4, context.SessionUid);
                Optional(statement, 5, context.LocationUid);
                Optional(statement, 6, context.SeriesUid);
                raw.sqlite3_bind_text(statement, 7, number);
                raw.sqlite3_bind_int64(statement, 8, allocation.Number);
                Optional(statement, 9, document.SaleUid);
                raw.sqlite3_bind_text(statement, 10, document.SaleNumber);
                // The customer is bound with BindUid rather than Optional, so Optional's
                // empty-to-NULL rule does not apply to it.
                SecurityRowStamp.BindUid(statement, 11, document.CustomerUid);
                raw.sqlite3_bind_text(statement, 12, document.CustomerName);
                raw.sqlite3_bind_text(statement, 13, document.Reason);
                raw.sqlite3_bind_int64(statement, 14, document.Goods.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 15, document.Tax.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 16, document.Total.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 17, document.SettledToKhata.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 18, document.Refunded.ScaledUnits);
                // A null refund method is stored as an empty string, not NULL.
                raw.sqlite3_bind_text(statement, 19, context.RefundMethod ?? string.Empty);
                SecurityRowStamp.BindUid(statement, 20, context.UserUid);
                Optional(statement, 21, context.ApproverUid);
                raw.sqlite3_bind_int(statement, 22, day.DayNumber);
                SaleDocumentRows.BindDeviceAndTime(statement, 23, terminal.DeviceOrdinal, timestamps);
                Optional(statement, 29, exchangeResolution.Key.Value);
                // client_key is NULL without an idempotency key; otherwise it is the key as 32 hex
                // digits with no dashes (the "N" format).
                if (document.IdempotencyKey == Guid.Empty)
                {
                    raw.sqlite3_bind_null(statement, 30);
                }
                else
                {
                    raw.sqlite3_bind_text(statement, 30, document.IdempotencyKey.ToString("N"));
                }

                // Stored as 1 or 0; NoReceiptRuleChecks.DayOf counts only rows with 1 toward a
                // cashier's day of returns without a receipt.
                raw.sqlite3_bind_int(statement, 31, document.IsWithoutInvoice ? 1 : 0);
            }));

        foreach (var line in document.Lines)
        {
            rows.Add(LineRow(document.Uid, line));
            // A unit the line takes back leaves its sale line for where the return puts it, as a return from another till does.
            rows.Add(new("UPDATE serial SET state = ?2, sold_sale_line_uid = NULL, location_uid = coalesce(?3, location_uid) WHERE sold_sale_line_uid = ?1 AND state = ?4;", statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, line.SaleLineUid);
                // The new serial state comes from the line's restock flag and disposition. Only
                // serials still Sold against that sale line change, so a unit already taken back
                // elsewhere is left alone.
                raw.sqlite3_bind_int(statement, 2, (int)ReturnedUnitState.For(line.Restocked, line.Disposition));
                // With no destination, the coalesce keeps the serial's current location.
                Optional(statement, 3, line.DestinationLocationUid);
                raw.sqlite3_bind_int(statement, 4, (int)SerialState.Sold);
            }));
        }

        // settledLine copies lineNo on each pass because the bind lambda runs later. Capturing
        // lineNo itself would give every leg of a three-leg settlement the number 3.
        var lineNo = 0;
        foreach (var side in settlement)
        {
            lineNo++;
            var settledLine = lineNo;
            rows.Add(new(
                """
                INSERT INTO return_settlement (
                  uid, return_uid, line_no, method_uid, method_name, method_class, amount_e4, reference)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8);
                """,
                statement =>
                {
                    // An empty leg uid gets a new one when the statement is bound.
                    SecurityRowStamp.BindUid(statement, 1, side.Uid == Guid.Empty ? ids.NewId() : side.Uid);
                    SecurityRowStamp.BindUid(statement, 2, document.Uid);
                    // A LineNo of 0 falls back to the leg's 1-based position in the settlement.
                    raw.sqlite3_bind_int(statement, 3, side.LineNo == 0 ? settledLine : side.LineNo);
                    Optional(statement, 4, side.MethodUid);
                    raw.sqlite3_bind_text(statement, 5, side.MethodName);
                    raw.sqlite3_bind_int(statement, 6, (int)side.MethodClass);
                    raw.sqlite3_bind_int64(statement, 7, side.Amount.ScaledUnits);
                    raw.sqlite3_bind_text(statement, 8, side.Reference ?? string.Empty);
                }));

            // Only a positive store-credit leg issues a voucher. It goes to the context's
            // store-credit customer when one is set, otherwise to the return's customer.
            if (side.MethodClass == PaymentBehaviourClass.StoreCredit && side.Amount.ScaledUnits > 0)
            {
                var holder = context.StoreCreditCustomerUid != Guid.Empty ? context.StoreCreditCustomerUid : document.CustomerUid;
                AddStoreCredit(rows, document.Uid, number, holder, side.Amount, context, instant);
            }
        }

        // What the return folded back against the customer's open account.
        if (document.SettledToKhata.ScaledUnits > 0 && document.CustomerUid != Guid.Empty)
        {
            // The entry uid is taken once, outside the bind lambda, so the row keeps it however
            // the statement is bound.
            var entryUid = ids.NewId();
            // The debit is fixed at 0 in the SQL, so the amount always lands on the credit side of
            // the customer's account.
            rows.Add(new(
                """
                INSERT INTO party_ledger (
                  uid, party_kind, party_uid, entry_type, document_type, document_uid, document_number,
                  description, debit_e4, credit_e4, branch_uid, user_uid, device_ordinal, occurred_at_utc,
                  sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, 0, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, entryUid);
                    raw.sqlite3_bind_int(statement, 2, (int)PartyKind.Customer);
                    SecurityRowStamp.BindUid(statement, 3, document.CustomerUid);
                    raw.sqlite3_bind_int(statement, 4, (int)LedgerEntryType.Return);
                    raw.sqlite3_bind_int(statement, 5, (int)NumberedDocumentType.SalesReturn);
                    SecurityRowStamp.BindUid(statement, 6, document.Uid);
                    raw.sqlite3_bind_text(statement, 7, number);
                    raw.sqlite3_bind_text(statement, 8, document.Reason);
                    raw.sqlite3_bind_int64(statement, 9, document.SettledToKhata.ScaledUnits);
                    SecurityRowStamp.BindUid(statement, 10, branchUid);
                    SecurityRowStamp.BindUid(statement, 11, context.UserUid);
                    SaleDocumentRows.BindDeviceAndTime(statement, 12, terminal.DeviceOrdinal, timestamps);
                }));
        }

        // INSERT ... SELECT copies the original's number (empty when it has none) and total. If no
        // return has uid ?7, the SELECT returns nothing and no correction row is written.
        if (chainTo != Guid.Empty)
        {
            rows.Add(new(
                """
                INSERT INTO return_correction (
                  replacement_return_uid, replaces_return_uid, user_uid, reason, replaces_number,
                  replaces_total_e4, business_day, device_ordinal, occurred_at_utc)
                SELECT ?1, uid, ?2, ?3, coalesce(business_number, ''), total_e4, ?4, ?5, ?6
                FROM return_document WHERE uid = ?7;
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, document.Uid);
                    SecurityRowStamp.BindUid(statement, 2, context.UserUid);
                    raw.sqlite3_bind_text(statement, 3, chainReason ?? string.Empty);
                    raw.sqlite3_bind_int(statement, 4, day.DayNumber);
                    raw.sqlite3_bind_int(statement, 5, terminal.DeviceOrdinal);
                    raw.sqlite3_bind_int64(statement, 6, SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc));
                    SecurityRowStamp.BindUid(statement, 7, chainTo);
                }));
        }

        // A correction voids the original's journal, as a return void mirrors it, and posts the replacement's.
        if (chainTo != Guid.Empty)
        {
            // The original's journal is mirrored under the ReturnVoid source type against the
            // replacement's uid, before the replacement's own journal is added below.
            rows.AddRange(VoidDocumentService.MirroredJournal(connection, ids, terminal, (int)NumberedDocumentType.SalesReturn,
                chainTo, LedgerSourceTypes.ReturnVoid, document.Uid, branchUid, document.Total.Currency, "return correction", instant));
        }

        AddLedgerRows(connection, document, settlement, rows, instant);

        // The audit entry records no prior value and the return's total as the new one; its action
        // tells a first return from a correction.
        DocumentAudit.Append(
            connection, ids, terminal, timestamps, context.UserUid, context.ApproverUid, branchUid, registerUid,
            chainTo == Guid.Empty ? AuditAction.SaleReturned : AuditAction.ReturnCorrected,
            AuditEntityType.ReturnDocument, document.Uid, AuditValue.Absent, AuditValue.FromMoney(document.Total),
            document.Reason);
        // The printed number goes back so WriteWithinAsync can put it on the document it returns.
        return (document.Uid, number);
    }

    // The return's journal (SalesPostings.Return): each refund credited to the account its method posts to, what
    // went back on the customer's account credited to 1200, the tax taken back, and the rest off revenue.
    private void AddLedgerRows(DatastoreConnection connection, ReturnDocument document, IReadOnlyList<ReturnSettlement> settlement,
        List<FinalisationRow> rows, StockMovementInstant instant)
    {
        var refunds = new List<RefundLeg>(settlement.Count);
        foreach (var side in settlement)
        {
            // Each leg's account comes from its payment method's account_code and account_uid.
            var account = CatalogRead.Many(connection, "SELECT account_code, account_uid FROM payment_method WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, side.MethodUid),
                statement => new RefundLeg(raw.sqlite3_column_int(statement, 0), side.Amount, InventoryRead.OptionalUid(statement, 1)))
                .FirstOrDefault();
            // The exchange credit has no payment_method row; its leg posts to the account it carries.
            if (account.AccountCode == 0) account = new RefundLeg(side.AccountCode, side.Amount);
            // Legs with no account code or a zero amount are left out of the journal.
            if (account.AccountCode != 0 && !side.Amount.IsZero)
            {
                refunds.Add(account);
            }
        }

        // As for the sale: a refund from a money account that names no account instance leaves the return unposted.
        if (refunds.Any(leg => MoneyAccountCodes.IsMoneyAccountCode(leg.AccountCode) != leg.AccountUid.HasValue))
        {
            // Only the journal is skipped in this case; every other row already queued is still
            // written.
            return;
        }

        // Example: 300 back on the customer's account plus a 700 cash refund gives 1000; with 150
        // tax, 850 goes to the first argument and the tax is passed separately.
        var given = refunds.Aggregate(document.SettledToKhata, (sum, leg) => sum + leg.Amount);
        var journal = SalesPostings.Return(given - document.Tax, Money.Zero(document.Total.Currency), document.Tax,
            document.SettledToKhata, refunds);
        // Each journal line gets its own new uid, in the journal's line order.
        rows.AddRange(LedgerRows.For(journal, [.. journal.Lines.Select(_ => ids.NewId())], NumberedDocumentType.SalesReturn,
            document.Uid, branchUid, terminal.DeviceOrdinal, instant.OccurredAtUtc, instant.BusinessDay,
            instant.Timestamps.SystemClockUtc, instant.Timestamps.Monotonic, instant.Timestamps.Confidence));
    }

    // A store-credit refund: the voucher the customer holds, and the entry that issues it.
    private void AddStoreCredit(
        List<FinalisationRow> rows, Guid returnUid, string number, Guid customerUid, Money amount,
        ReturnWriteContext context, StockMovementInstant instant)
    {
        // The voucher uid doubles as the issuing entry's uid further down.
        var issueUid = ids.NewId();
        rows.Add(new(
            """
            INSERT INTO store_credit_issue (
              uid, amount_e4, customer_uid, document_number, document_uid, expires_at, occurred_at_utc)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, issueUid);
                raw.sqlite3_bind_int64(statement, 2, amount.ScaledUnits);
                // An empty holder is stored as NULL.
                Optional(statement, 3, customerUid);
                raw.sqlite3_bind_text(statement, 4, number);
                SecurityRowStamp.BindUid(statement, 5, returnUid);
                // With no expiry in the context, expires_at is NULL; times are stored in
                // microseconds.
                if (context.StoreCreditExpiresAt is { } expires)
                {
                    raw.sqlite3_bind_int64(statement, 6, StoreCreditRows.Micros(expires));
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 6);
                }

                raw.sqlite3_bind_int64(statement, 7, StoreCreditRows.Micros(instant.OccurredAtUtc));
            }));
        // The issuing entry keeps the voucher's own uid, so the issue found by its number (FindIssued) leads to the voucher.
        rows.Add(StoreCreditRows.Entry(
            issueUid, issueUid, StoreCreditDirection.Issued, amount, returnUid, number, context.UserUid,
            instant.BusinessDay, terminal.DeviceOrdinal, instant.OccurredAtUtc));
    }

    private FinalisationRow LineRow(Guid returnUid, ReturnLine line) =>
        new(
            """
            INSERT INTO return_line (
              uid, return_uid, line_no, sale_line_uid, product_uid, product_name, unit_name, unit_precision,
              qty_e6, unit_price_e4, discount_e4, tax_e4, net_e4, gross_e4, restocked, disposition,
              destination_location_uid, unit_factor, price_cap_e4, tax_group_uid, tax_rate_bp,
              indicative_tax_e4, batch_uid, reason)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19,
              ?20, ?21, ?22, ?23, ?24);
            """,
            statement =>
            {
                // A line with an empty uid gets a new one when the statement is bound.
                SecurityRowStamp.BindUid(statement, 1, line.Uid == Guid.Empty ? ids.NewId() : line.Uid);
                SecurityRowStamp.BindUid(statement, 2, returnUid);
                raw.sqlite3_bind_int(statement, 3, line.LineNo);
                Optional(statement, 4, line.SaleLineUid);
                SecurityRowStamp.BindUid(statement, 5, line.ProductUid);
                raw.sqlite3_bind_text(statement, 6, line.ProductName);
                // The unit's code is stored as unit_name; NoReceiptRuleChecks looks the unit up
                // again by this code in unit.code.
                raw.sqlite3_bind_text(statement, 7, line.Quantity.Unit.Code);
                raw.sqlite3_bind_int(statement, 8, line.Quantity.Unit.DecimalPlaces);
                raw.sqlite3_bind_int64(statement, 9, line.Quantity.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 10, line.UnitPrice.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 11, line.Discount.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 12, line.Tax.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 13, line.Net.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 14, line.Gross.ScaledUnits);
                raw.sqlite3_bind_int(statement, 15, line.Restocked ? 1 : 0);
                raw.sqlite3_bind_int(statement, 16, (int)line.Disposition);
                SecurityRowStamp.BindUid(statement, 17, line.DestinationLocationUid);
                // A UnitFactor of 0 falls back to the unit's factor to base. Example: 3 of a
                // 12-piece box with no factor set store 12.
                raw.sqlite3_bind_int64(statement, 18, line.UnitFactor == 0 ? line.Quantity.Unit.FactorToBase : line.UnitFactor);
                if (line.PriceCap is { } cap)
                {
                    raw.sqlite3_bind_int64(statement, 19, cap.ScaledUnits);
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 19);
                }

                Optional(statement, 20, line.TaxGroupUid);
                // The tax rate is stored in basis points, so 1500 means 15%.
                raw.sqlite3_bind_int(statement, 21, line.TaxRateBasisPoints);
                if (line.IndicativeTax is { } indicative)
                {
                    raw.sqlite3_bind_int64(statement, 22, indicative.ScaledUnits);
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 22);
                }

                CatalogRead.BindNullableUid(statement, 23, line.BatchUid);
                raw.sqlite3_bind_text(statement, 24, line.Reason);
            });

    /// <summary>
    /// Maps Guid.Empty to SQL NULL and binds any other uid as given.
    /// </summary>
    private static void Optional(sqlite3_stmt statement, int index, Guid uid) =>
        CatalogRead.BindNullableUid(statement, index, uid == Guid.Empty ? null : uid);
}
