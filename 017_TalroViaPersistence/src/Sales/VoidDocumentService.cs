/*
 * Builds and writes the rows that undo a sale. WriteAsync collects reversal stock movements, first
 * the sale's own and then any trade-in movements, and passes them to the stock ledger writer.
 * Inside that writer's callback it calls BuildRows, which runs the sale's void check and then
 * appends the void record, serial restock, khata credit note, mirrored journal, drawer paid-out,
 * store-credit give-backs and commission reversals. Trade-in rows and the audit row follow in the
 * same callback, and the oplog entry is added in the post-commit step. BuildRows,
 * CorrectionLinkRow and AuditCorrection are internal so another write can add a void to its own
 * transaction, and the return void reuses MirroredJournal.
 */
using SQLitePCL;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Sync;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.SalespersonCommission;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// Writes a sale's void: the <c>void_record</c>, the stock the sale gave out put back at the cost
/// it left at, the customer's account relieved of the sale's debt, the sale's journal mirrored, the
/// salesperson's commission taken back, and the audit and oplog rows. A void may stand alone
/// (<see cref="WriteAsync"/>) or ride a correction's replacement sale (<see cref="BuildRows"/>,
/// <see cref="CorrectionLinkRow"/>).
/// </summary>
[NoEntitlementCheck("LIC-ENT-004, PC-14")]
public sealed class VoidDocumentService : IVoidDocumentWriter
{
    private readonly StockLedgerWriter stock;
    /// <summary>
    /// The sale's ledger entries are read from here, and ReversalMovements turns them around.
    /// </summary>
    private readonly IStockLedgerQuery ledger;
    private readonly IIdGenerator ids;
    private readonly AuditTerminal terminal;
    private readonly OplogWriter oplog;
    /// <summary>
    /// A factory, invoked once per WriteAsync; when it is absent, or it returns null, the void
    /// carries no trade-in movements or rows.
    /// </summary>
    private readonly Func<ISaleTradeInVoids>? tradeInVoids;

    public VoidDocumentService(
        StockLedgerWriter stock,
        IStockLedgerQuery ledger,
        IIdGenerator ids,
        AuditTerminal terminal,
        OperationJournal? operations,
        OplogWriter oplog,
        Func<ISaleTradeInVoids>? tradeInVoids = null)
    {
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentNullException.ThrowIfNull(oplog);
        this.stock = stock;
        this.ledger = ledger;
        this.ids = ids;
        this.terminal = terminal;
        this.oplog = oplog;
        this.tradeInVoids = tradeInVoids;
    }

    /// <summary>
    /// The movements that undo what a sale gave out: each of its sale movements, reversed at the
    /// cost it applied and pointing back at the entry it corrects.
    /// </summary>
    public IReadOnlyList<StockMovementRequest> ReversalMovements(Guid saleUid)
    {
        var requests = new List<StockMovementRequest>();
        // Only entries recorded under this sale with the Sale reason are read, so movements of any
        // other reason under the same uid are not turned around.
        foreach (var entry in ledger.Read(new StockLedgerQuery(SourceUid: saleUid, Reason: MovementReason.Sale)))
        {
            // A zero delta moved nothing, so it needs no reversal.
            if (entry.QuantityDelta.IsZero)
            {
                continue;
            }

            // The request carries the delta's magnitude with the opposite direction: a sale entry
            // of -3 becomes an Increase of 3, and one of +2 a Decrease of 2, each at the unit cost
            // the entry applied, with the same batch and serial and with CorrectsUid naming it.
            requests.Add(new StockMovementRequest(
                entry.ProductUid,
                entry.LocationUid,
                entry.QuantityDelta.IsNegative ? -entry.QuantityDelta : entry.QuantityDelta,
                entry.QuantityDelta.IsNegative ? MovementDirection.Increase : MovementDirection.Decrease,
                MovementReason.VoidReversal,
                StockSourceType.Sale,
                saleUid,
                UnitCost: entry.UnitCostApplied,
                CorrectsUid: entry.Uid,
                BatchUid: entry.BatchUid,
                SerialUid: entry.SerialUid));
        }

        return requests;
    }

    public async Task WriteAsync(VoidRecord record, VoidWriteContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(context);
        // The sale's own reversals go first; trade-in movements are appended after them, so both
        // go through one append.
        var movements = new List<StockMovementRequest>(ReversalMovements(record.SaleUid));
        ITradeInVoidPlan? tradeIns = null;
        var voids = tradeInVoids?.Invoke();
        if (voids is not null)
        {
            // The trade-in plan is prepared before the stock append and outside its callback, so
            // its movements can join the list the writer receives.
            tradeIns = await voids.PrepareAsync(record.SaleUid, record.Reason, cancellationToken).ConfigureAwait(false);
            movements.AddRange(tradeIns.Movements);
        }

        // An empty register uid is passed as null. The callback returns the rows to be written
        // with the movements, and the post-commit step adds the oplog entry.
        await stock.AppendAsync(
            new StockMovementContext(record.UserUid, record.RegisterUid == Guid.Empty ? null : record.RegisterUid),
            movements,
            (connection, instant) =>
            {
                var rows = new List<FinalisationRow>();
                // The record is stamped with the instant's time and business day so the void row
                // carries the same moment as the movements. A fresh id is drawn for the khata
                // entry, and a DocumentOperation keyed OperationKey.None stands as the exchange
                // resolution.
                BuildRows(
                    connection, record with { OccurredAtUtc = instant.OccurredAtUtc, BusinessDay = instant.BusinessDay },
                    context, ids.NewId(), instant, rows, new DocumentOperation(OperationKey.None, null!));
                if (tradeIns is not null)
                {
                    // The trade-ins' payouts, settlements and bills are reversed before their devices.
                    if (voids is TradeInVoids trades && tradeIns is TradeInVoidPlan plan)
                    {
                        // Payout, settlement and bill rows come only from the concrete
                        // TradeInVoids and TradeInVoidPlan; any other plan still adds its unit
                        // rows on the next step.
                        rows.AddRange(trades.Rows(plan, connection, instant, record.UserUid, record.Reason, null));
                    }

                    rows.AddRange(tradeIns.UnitRows());
                }

                // The audit row records the void's total as the before value and has no after
                // value.
                DocumentAudit.Append(
                    connection, ids, terminal, instant.Timestamps, record.UserUid, record.ApproverUid, record.BranchUid,
                    record.RegisterUid, AuditAction.SaleVoided, AuditEntityType.VoidRecord, record.Uid,
                    AuditValue.FromMoney(record.Total), AuditValue.Absent, record.Reason);
                return rows;
            },
            postCommit: (connection, instant, _) =>
            {
                // The oplog entry is appended in the post-commit step, which returns no further
                // rows.
                oplog.Append(connection, OplogEntityKind.VoidRecord, record.Uid, OperationKey.None, instant.OccurredAtUtc);
                return [];
            },
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds the void's rows to <paramref name="rows"/> inside the caller's transaction, after
    /// proving the sale is neither voided already nor under a live return; the stock movements are
    /// the caller's to write. <paramref name="khataEntryUid"/> is the id of the account entry that
    /// relieves the customer of the sale's debt.
    /// </summary>
    internal void BuildRows(
        DatastoreConnection connection,
        VoidRecord record,
        VoidWriteContext context,
        Guid khataEntryUid,
        StockMovementInstant instant,
        List<FinalisationRow> rows,
        DocumentOperation exchangeResolution)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(rows);
        // The check comes first, before anything is appended to rows.
        SaleRuleChecks.VoidOfSale(connection, record.SaleUid);
        var timestamps = instant.Timestamps;

        rows.Add(new(
            """
            INSERT INTO void_record (
              uid, branch_uid, register_uid, session_uid, sale_uid, sale_number, reason, user_uid,
              approver_uid, was_closed_session, total_e4, business_day, device_ordinal, occurred_at_utc,
              sys_clock_utc, boot_session_id, mono_ticks, time_confidence, operation_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, record.Uid);
                Optional(statement, 2, record.BranchUid);
                Optional(statement, 3, record.RegisterUid);
                Optional(statement, 4, record.SessionUid);
                SecurityRowStamp.BindUid(statement, 5, record.SaleUid);
                raw.sqlite3_bind_text(statement, 6, record.SaleNumber);
                raw.sqlite3_bind_text(statement, 7, record.Reason);
                SecurityRowStamp.BindUid(statement, 8, record.UserUid);
                Optional(statement, 9, record.ApproverUid);
                raw.sqlite3_bind_int(statement, 10, record.WasClosedSession ? 1 : 0);
                raw.sqlite3_bind_int64(statement, 11, record.Total.ScaledUnits);
                raw.sqlite3_bind_int(statement, 12, instant.BusinessDay.DayNumber);
                // Device ordinal and the time columns are bound from placeholder 13 on, which
                // leaves placeholder 19 for the operation uid.
                SaleDocumentRows.BindDeviceAndTime(statement, 13, terminal.DeviceOrdinal, timestamps);
                // The exchange resolution's key value becomes operation_uid, and it is bound as
                // NULL when that value is Guid.Empty.
                Optional(statement, 19, exchangeResolution.Key.Value);
            }));
        // The units the sale sold go back on the shelf, as a void from another till puts them.
        rows.Add(new("UPDATE serial SET state = ?2, sold_sale_line_uid = NULL WHERE state = ?3 AND sold_sale_line_uid IN (SELECT uid FROM sale_line WHERE sale_uid = ?1);", statement =>
        {
            // Only units still in the Sold state against one of this sale's lines are changed;
            // units in any other state keep their state and their link.
            SecurityRowStamp.BindUid(statement, 1, record.SaleUid);
            raw.sqlite3_bind_int(statement, 2, (int)SerialState.InStock);
            raw.sqlite3_bind_int(statement, 3, (int)SerialState.Sold);
        }));

        // What the bill charged the khata is what the void takes off it; the money taken at the till
        // goes back out the way it came, through the sale's journal mirrored below.
        var charged = CatalogRead.Many(connection,
            "SELECT coalesce(sum(amount_e4), 0) FROM payment WHERE sale_uid = ?1 AND method_class = 3;",
            statement => SecurityRowStamp.BindUid(statement, 1, record.SaleUid),
            statement => raw.sqlite3_column_int64(statement, 0))[0];
        // An aggregate with no GROUP BY yields one row, coalesced to 0 when the sale has no
        // method-class-3 payments, so [0] always has a value. The credit note is skipped when
        // there is no customer or nothing was charged. Example: payments of 50000 and 25000 give a
        // credit_e4 of 75000.
        if (context.CustomerUid != Guid.Empty && charged > 0)
        {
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
                    // The entry is credit-only: debit_e4 is the literal 0. It is filed under the
                    // sale's uid and number as a sales invoice document, not under the void's uid.
                    SecurityRowStamp.BindUid(statement, 1, khataEntryUid);
                    raw.sqlite3_bind_int(statement, 2, (int)PartyKind.Customer);
                    SecurityRowStamp.BindUid(statement, 3, context.CustomerUid);
                    raw.sqlite3_bind_int(statement, 4, (int)LedgerEntryType.CreditNote);
                    raw.sqlite3_bind_int(statement, 5, (int)NumberedDocumentType.SalesInvoice);
                    SecurityRowStamp.BindUid(statement, 6, record.SaleUid);
                    raw.sqlite3_bind_text(statement, 7, record.SaleNumber);
                    raw.sqlite3_bind_text(statement, 8, record.Reason);
                    raw.sqlite3_bind_int64(statement, 9, charged);
                    SecurityRowStamp.BindUid(statement, 10, record.BranchUid);
                    SecurityRowStamp.BindUid(statement, 11, record.UserUid);
                    SaleDocumentRows.BindDeviceAndTime(statement, 12, terminal.DeviceOrdinal, timestamps);
                }));
        }

        // Every money figure below is expressed in the voided sale's total currency.
        var currency = record.Total.Currency;
        // The journal posted under the sale's source type is posted again, reversed, under the
        // void's uid.
        rows.AddRange(MirroredJournal(connection, ids, terminal, SqliteCostFoldSource.SaleSourceType, record.SaleUid,
            (int)NumberedDocumentType.SalesInvoice, record.Uid, record.BranchUid, currency, "sale void", instant));

        // A sale of a closed session stays in that session's figures, and a sale taken with no session is in none, so
        // the cash it took is paid back out of the drawer open now, as a paid-out movement as a customer refund writes one.
        var paidBack = CatalogRead.Many(connection,
            "SELECT coalesce(sum(amount_e4 - change_round_off_e4), 0) FROM payment WHERE sale_uid = ?1 AND method_class = 1;",
            statement => SecurityRowStamp.BindUid(statement, 1, record.SaleUid),
            statement => raw.sqlite3_column_int64(statement, 0))[0];
        // FirstOrDefault gives false when no sale row is found, so only a sale row with a NULL
        // session counts as taken with no session.
        var hadNoSession = CatalogRead.Many(connection, "SELECT session_uid IS NULL FROM sale WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, record.SaleUid),
            statement => raw.sqlite3_column_int(statement, 0) != 0).FirstOrDefault();
        // Net cash is each cash payment less its change round-off: a payment of 100000 with 500
        // round-off adds 99500. Cash goes out of a drawer only for a closed-session or sessionless
        // sale with positive net cash; no cash_movement row is written for any other sale.
        if ((record.WasClosedSession || hadNoSession) && paidBack > 0)
        {
            var movementUid = ids.NewId();
            rows.Add(new(
                """
                INSERT INTO cash_movement (uid, branch_uid, register_uid, session_uid, direction, amount_e4, reason, note, user_uid,
                  approver_uid, reverses_uid, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, NULL, ?11, ?12, ?13, ?14, ?15, ?16);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, movementUid);
                    SecurityRowStamp.BindUid(statement, 2, record.BranchUid);
                    Optional(statement, 3, record.RegisterUid);
                    // session_uid is bound straight from the record rather than through Optional,
                    // and reverses_uid is the literal NULL.
                    SecurityRowStamp.BindUid(statement, 4, record.SessionUid);
                    raw.sqlite3_bind_int(statement, 5, (int)CashDirection.Out);
                    raw.sqlite3_bind_int64(statement, 6, paidBack);
                    raw.sqlite3_bind_text(statement, 7, "sale void");
                    raw.sqlite3_bind_text(statement, 8, record.SaleNumber);
                    SecurityRowStamp.BindUid(statement, 9, record.UserUid);
                    Optional(statement, 10, record.ApproverUid);
                    // Device ordinal and the time columns are bound from placeholder 11 on.
                    SaleDocumentRows.BindDeviceAndTime(statement, 11, terminal.DeviceOrdinal, timestamps);
                }));
        }

        // What the bill took off store credit vouchers goes back on them, as the mirrored journal
        // gives it back on the store-credit account: each redemption is undone by its negative.
        foreach (var (voucher, taken) in CatalogRead.Many(connection,
            "SELECT applies_to_uid, amount_e4 FROM store_credit_entry WHERE document_uid = ?1 AND direction = ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, record.SaleUid);
                raw.sqlite3_bind_int(statement, 2, (int)StoreCreditDirection.Redeemed);
            },
            statement => (CatalogRead.NullableUid(statement, 0) ?? Guid.Empty, raw.sqlite3_column_int64(statement, 1))))
        {
            // Each redemption gets a Redeemed entry of the negated amount under the void's uid: a
            // redemption of 20000 is answered by one of -20000. A redemption row with a NULL
            // voucher is read as Guid.Empty.
            rows.Add(StoreCreditRows.Entry(ids.NewId(), voucher, StoreCreditDirection.Redeemed,
                Money.FromScaledUnits(-taken, currency), record.Uid, record.SaleNumber, record.UserUid,
                instant.BusinessDay, terminal.DeviceOrdinal, instant.OccurredAtUtc));
        }

        // Commission reversals are the last rows added, after all money and stock-facing rows.
        rows.AddRange(CommissionRows.ForVoid(
            connection, record.SaleUid, record.Uid, ids.NewId, instant, terminal.DeviceOrdinal));
    }

    /// <summary>
    /// The journal posted under <paramref name="sourceType"/> for <paramref name="sourceUid"/>, mirrored under the
    /// void's own source: what a void writes so the books stand as if the document had not been taken.
    /// </summary>
    internal static IReadOnlyList<FinalisationRow> MirroredJournal(DatastoreConnection connection, IIdGenerator ids,
        AuditTerminal terminal, int sourceType, Guid sourceUid, int voidSourceType, Guid voidUid, Guid branchUid,
        Currency currency, string label, StockMovementInstant instant)
    {
        // Legs are read in uid order. A NULL debit or credit is read as 0 and a NULL description
        // as empty, and each amount becomes money in the currency passed in.
        var legs = CatalogRead.Many(connection,
            "SELECT account_code, coalesce(debit_e4, 0), coalesce(credit_e4, 0), coalesce(description, ''), account_uid FROM financial_ledger WHERE source_uid = ?1 AND source_type = ?2 ORDER BY uid;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, sourceUid);
                raw.sqlite3_bind_int(statement, 2, sourceType);
            },
            statement => new LedgerPosting(
                raw.sqlite3_column_int(statement, 0),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), currency),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency),
                raw.sqlite3_column_text(statement, 3).utf8_to_string() ?? string.Empty,
                CatalogRead.NullableUid(statement, 4)));
        // A document with no journal legs mirrors to no rows.
        if (legs.Count == 0)
        {
            return [];
        }

        // Reversal builds the opposite journal under the label. Each mirrored line gets its own
        // fresh id, and LedgerRows stamps the lines with the void's source type and uid, the
        // branch and the instant's time figures.
        var mirrored = PurchasePostings.Reversal(new LedgerJournal(legs), label);
        return LedgerRows.Described(mirrored, [.. mirrored.Lines.Select(_ => ids.NewId())], voidSourceType,
            voidUid, branchUid, terminal.DeviceOrdinal, instant.OccurredAtUtc, instant.BusinessDay,
            instant.Timestamps.SystemClockUtc, instant.Timestamps.Monotonic, instant.Timestamps.Confidence);
    }

    /// <summary>The row that names the sale a correction's replacement sale stands in for.</summary>
    internal FinalisationRow CorrectionLinkRow(VoidRecord record, Guid replacementSaleUid, StockMovementInstant instant) =>
        new(
            """
            INSERT INTO sale_correction (
              replacement_sale_uid, replaces_sale_uid, void_uid, user_uid, business_day, device_ordinal,
              occurred_at_utc)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7);
            """,
            statement =>
            {
                // The replacement sale is linked both to the sale it replaces and to the void that
                // took that sale out.
                SecurityRowStamp.BindUid(statement, 1, replacementSaleUid);
                SecurityRowStamp.BindUid(statement, 2, record.SaleUid);
                SecurityRowStamp.BindUid(statement, 3, record.Uid);
                SecurityRowStamp.BindUid(statement, 4, record.UserUid);
                raw.sqlite3_bind_int(statement, 5, instant.BusinessDay.DayNumber);
                raw.sqlite3_bind_int(statement, 6, terminal.DeviceOrdinal);
                // occurred_at_utc is stored as microseconds here rather than through
                // BindDeviceAndTime, and the row has no other time columns.
                raw.sqlite3_bind_int64(statement, 7, SecurityRowStamp.ToMicroseconds(instant.OccurredAtUtc));
            });

    /// <summary>The correction's audit row: the voided sale's total before, the replacement's after.</summary>
    internal void AuditCorrection(
        DatastoreConnection connection,
        VoidRecord record,
        Guid replacementSaleUid,
        string replacementNumber,
        long replacementTotalScaled,
        StockMovementInstant instant) =>
        DocumentAudit.Append(
            connection, ids, terminal, instant.Timestamps, record.UserUid, record.ApproverUid, record.BranchUid,
            record.RegisterUid, AuditAction.SaleCorrected, AuditEntityType.Sale, replacementSaleUid,
            AuditValue.FromMoney(record.Total),
            AuditValue.FromMoney(TalroVia.Core.Monetary.Money.FromScaledUnits(replacementTotalScaled, record.Total.Currency)),
            string.IsNullOrEmpty(replacementNumber) ? record.Reason : $"{record.SaleNumber} -> {replacementNumber}: {record.Reason}");

    /// <summary>
    /// Guid.Empty is bound as NULL, so optional uid columns hold NULL rather than an empty uid.
    /// </summary>
    private static void Optional(sqlite3_stmt statement, int index, Guid uid) =>
        CatalogRead.BindNullableUid(statement, index, uid == Guid.Empty ? null : uid);
}
