/*
 * Voids a supplier bill in two stages: a plan built from reads made outside any write, then one
 * stock-ledger append that rechecks the bill inside the write and adds the void's rows. VoidAsync
 * requires a reason, reads the bill's void facts and refuses early through Refusal. Plan then
 * collects the stock the bill and its saved receipts received, the movements that reverse it, and
 * the bill's financial ledger legs. A journal operation opened before the write is completed in
 * the postCommit callback, or abandoned on any exception. A refusal found inside the write travels
 * out as a VoidRefusal and is returned as the outcome. PrepareForTradeInAsync and RowsForTradeIn
 * reuse Plan and Rows so an amended sale can void its bill in its own transaction.
 */
using SQLitePCL;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Sync;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// Voids a supplier bill: the <c>purchase_bill_void</c> row, the supplier's account entry that takes the bill's
/// payable back, its ledger legs mirrored and, where the bill brought its own goods in, those goods taken back
/// out with the receipt that carried them, all in one transaction. A bill something was paid or returned
/// against, one whose stock has moved on, or one a trade-in raised is refused.
/// </summary>
public sealed class PurchaseBillVoidService : IPurchaseBillVoidWriter, IWritesAuditWithinTransaction
{
    /// <summary>
    /// Takes the reversing movements together with the rows the callbacks build. Its Effective
    /// value is what the journal opens and abandons operations with.
    /// </summary>
    private readonly StockLedgerWriter stock;
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Read during planning for the stock each source received as a purchase receipt.
    /// </summary>
    private readonly IStockLedgerQuery ledger;
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    private readonly IIdGenerator ids;
    /// <summary>
    /// Every Money read back and every outcome, refused or applied, is built in this currency.
    /// </summary>
    private readonly Currency currency;
    /// <summary>
    /// Stamped on every void, account, ledger and receipt void row this service writes.
    /// </summary>
    private readonly Guid branchUid;
    private readonly int deviceOrdinal;
    /// <summary>
    /// Optional. When null, AuditsWithinTransaction is false.
    /// </summary>
    private readonly InTransactionAudit? withinAudit;

    public PurchaseBillVoidService(
        StockLedgerWriter stock,
        DatastoreWriter writer,
        IStockLedgerQuery ledger,
        OperationJournal journal,
        OplogWriter oplog,
        IIdGenerator ids,
        Currency currency,
        Guid branchUid,
        int deviceOrdinal,
        InTransactionAudit? withinAudit = null)
    {
        // Only the reference dependencies are null-checked. Currency, branch uid and device
        // ordinal are taken as given, and withinAudit may be null.
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        ArgumentNullException.ThrowIfNull(ids);
        this.stock = stock;
        this.writer = writer;
        this.ledger = ledger;
        this.journal = journal;
        this.oplog = oplog;
        this.ids = ids;
        this.currency = currency;
        this.branchUid = branchUid;
        this.deviceOrdinal = deviceOrdinal;
        this.withinAudit = withinAudit;
    }

    /// <inheritdoc />
    public bool AuditsWithinTransaction => withinAudit is not null;

    /// <inheritdoc />
    public async Task<BillVoidOutcome> VoidAsync(Guid actorUid, VoidPurchaseBill request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null or whitespace-only reason trims to empty and is refused before anything is read.
        // The trimmed text is what the void rows store.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return BillVoidOutcome.Refused(BillVoidVerdict.ReasonRequired, currency);
        }

        // This first read runs outside the write and gives planning its facts. The same facts are
        // read again inside the write, since anything may change in between.
        var facts = writer.Read(connection => SqlitePurchaseBillStore.VoidFactsOn(connection, request.BillUid, currency));
        if (facts is not { } bill)
        {
            return BillVoidOutcome.Refused(BillVoidVerdict.UnknownBill, currency);
        }

        // Refusing here skips planning and opening an operation; the same check runs again inside
        // the write.
        if (Refusal(bill) is { } refused)
        {
            return refused;
        }

        // Planning reads receipts, stock entries and ledger legs and draws new uids before any
        // operation exists. A later refusal simply discards the plan.
        var plan = Plan(bill);
        // From here every exit either completes this operation in postCommit or abandons it in one
        // of the catch blocks.
        var operation = journal.Open(deviceOrdinal, OplogEntityKind.PurchaseBillVoid, stock.Effective);
        try
        {
            // The plan's movements are appended with the rows this callback returns, so stock,
            // void, account, ledger and receipt void rows land in one write.
            await stock.AppendAsync(
                new StockMovementContext(actorUid, null),
                plan.Movements,
                (connection, instant) =>
                {
                    // Inside the write: nothing has voided, paid, returned or moved the bill's goods since it was read.
                    if (SqlitePurchaseBillStore.VoidFactsOn(connection, request.BillUid, currency) is not { } now)
                    {
                        // A bill that vanished between planning and the write gets the same
                        // UnknownBill verdict as before planning.
                        throw new VoidRefusal(BillVoidOutcome.Refused(BillVoidVerdict.UnknownBill, currency));
                    }

                    // Reruns Refusal on the write's own connection, which catches a void, trade-in
                    // link, payment or return recorded since the first read.
                    if (Refusal(now) is { } changed)
                    {
                        throw new VoidRefusal(changed);
                    }

                    // If any stock the bill received has moved on since, the void is refused as
                    // StockAlreadyMoved.
                    if (GoodsReceiptService.StockHasMoved(connection, plan.Received))
                    {
                        throw new VoidRefusal(BillVoidOutcome.Refused(BillVoidVerdict.StockAlreadyMoved, currency));
                    }

                    // Order of rows: the void's own rows, then one goods_receipt_void per planned
                    // receipt using the uid paired with it during planning, then the device void
                    // rows for the received stock.
                    var rows = new List<FinalisationRow>(Rows(connection, instant, actorUid, reason, plan, operation.Key));
                    foreach (var (receiptUid, receiptVoidUid) in plan.Receipts)
                    {
                        // operation.Key.Value is bound as each receipt void's operation uid, so
                        // these rows always carry the operation.
                        rows.Add(ReceiptVoidRow(connection, receiptVoidUid, receiptUid, bill.DocumentNumber, reason, actorUid, instant, operation.Key.Value));
                    }

                    rows.AddRange(PurchasedDevices.VoidRows(plan.Received));
                    // The audit gets the same applied outcome VoidAsync returns on success,
                    // written on the write's connection alongside the rows.
                    AuditWithin.AppendAll(withinAudit, connection, request.AuditWithin, Outcome(plan), instant.Timestamps);
                    return rows;
                },
                postCommit: (connection, instant, _) =>
                {
                    // The oplog entry and upstream item are keyed by the void's uid, not the
                    // bill's. The append comes first because the item carries its coordinate, and
                    // the enqueue time is microseconds built from milliseconds.
                    var appended = oplog.Append(connection, OplogEntityKind.PurchaseBillVoid, plan.VoidUid, operation.Key, instant.OccurredAtUtc);
                    new OutboxRepository(connection).Enqueue(
                        ids.NewId(), OutboxKind.LanUpstream,
                        LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, OplogEntityKind.PurchaseBillVoid, plan.VoidUid)),
                        deviceOrdinal, instant.OccurredAtUtc.ToUnixTimeMilliseconds() * 1000);
                    // Completing the operation records the void uid as its result.
                    new SqliteOperationStore(connection).RecordResolution(operation.Complete(plan.VoidUid, instant.OccurredAtUtc));
                    // This callback adds no rows of its own.
                    return [];
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (VoidRefusal refusal)
        {
            // A refusal is an expected result. The operation is abandoned and the refused outcome
            // returned rather than thrown.
            journal.Abandon(operation, stock.Effective);
            return refusal.Outcome;
        }
        catch
        {
            // Any other failure also abandons the operation, then rethrows.
            journal.Abandon(operation, stock.Effective);
            throw;
        }

        // Reached only after the append returns without an exception.
        return Outcome(plan);
    }

    /// <summary>
    /// What unwinding a trade-in's bill takes: its received stock and the movements that pull it back out.
    /// Null when the bill is unknown or already voided, so nothing of it is reversed.
    /// </summary>
    internal Task<TradeInBillVoid?> PrepareForTradeInAsync(Guid billUid, CancellationToken cancellationToken)
    {
        // Cancellation is checked only on entry; the rest runs synchronously and is wrapped in a
        // completed task.
        cancellationToken.ThrowIfCancellationRequested();
        var facts = writer.Read(connection => SqlitePurchaseBillStore.VoidFactsOn(connection, billUid, currency));
        // No Refusal check runs here. A bill raised by a trade-in, which VoidAsync refuses as
        // FromTradeIn, still gets a plan; only an unknown or already voided bill yields null.
        return Task.FromResult(facts is { IsVoided: false } bill ? Plan(bill) : null);
    }

    /// <summary>The trade-in bill's own void rows, in the amended sale's transaction; its devices are the caller's.</summary>
    internal IReadOnlyList<FinalisationRow> RowsForTradeIn(
        DatastoreConnection connection, StockMovementInstant instant, Guid actorUid, string reason, TradeInBillVoid bill,
        DocumentOperation? operation) =>
        Rows(connection, instant, actorUid, reason, bill, operation?.Key ?? OperationKey.None);

    /// <summary>
    /// Checks in a fixed order and returns the first that applies. A bill both raised by a trade-in
    /// and paid against is reported as FromTradeIn with the sale's number. Null means nothing
    /// blocks the void.
    /// </summary>
    private BillVoidOutcome? Refusal(BillVoidFacts bill)
    {
        if (bill.IsVoided)
        {
            return BillVoidOutcome.Refused(BillVoidVerdict.AlreadyVoided, currency);
        }

        // An empty document number means no blocker. The trade-in and payment verdicts hand the
        // blocking number to the caller.
        if (bill.TradeInSaleNumber.Length > 0)
        {
            return BillVoidOutcome.Refused(BillVoidVerdict.FromTradeIn, currency) with { BlockingDocumentNumber = bill.TradeInSaleNumber };
        }

        if (bill.BlockingPaymentNumber.Length > 0)
        {
            return BillVoidOutcome.Refused(BillVoidVerdict.HasPayments, currency) with { BlockingDocumentNumber = bill.BlockingPaymentNumber };
        }

        // Returns are checked last and carry no blocking document number.
        return bill.HasReturns ? BillVoidOutcome.Refused(BillVoidVerdict.HasReturns, currency) : null;
    }

    /// <summary>
    /// The bill's void: the goods it brought in itself, and those of a receipt saved with it, go back out; a
    /// bill put against receipts recorded beforehand leaves them standing, to be billed again.
    /// </summary>
    private TradeInBillVoid Plan(BillVoidFacts bill)
    {
        // Each call draws a new void uid, and a new uid per receipt below, so two plans for the
        // same bill never share uids.
        var voidUid = ids.NewId();
        // When the bill's stock came through receipts recorded beforehand, no receipts are listed.
        // Otherwise the linked receipts not already voided are read in link-uid order, and each is
        // paired with the uid its void will take.
        var receipts = bill.StockMovedBy == BillStockSource.Receipts
            ? []
            : writer.Read(connection => CatalogRead.Many(connection,
                """
                SELECT k.receipt_uid FROM purchase_bill_receipt k
                WHERE k.bill_uid = ?1 AND NOT EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = k.receipt_uid)
                ORDER BY k.uid;
                """,
                statement => SecurityRowStamp.BindUid(statement, 1, bill.BillUid),
                statement => ProcurementRead.Uid(statement, 0)))
            .Select(receiptUid => (receiptUid, ids.NewId())).ToList();
        // The bill is always the first source and is reversed under the void's uid; each receipt
        // follows under its own void uid.
        var sources = new List<(Guid Source, Guid Void)> { (bill.BillUid, voidUid) };
        sources.AddRange(receipts);
        var received = new List<StockLedgerEntry>();
        var movements = new List<StockMovementRequest>();
        foreach (var (source, reversal) in sources)
        {
            // Only entries posted as PurchaseReceipt for that source are read. All of them go into
            // Received, so the in-write StockHasMoved check and the device void rows see every
            // one.
            var entries = ledger.Read(new StockLedgerQuery(SourceUid: source, Reason: MovementReason.PurchaseReceipt));
            received.AddRange(entries);
            // Zero-quantity entries get no movement. Every other entry is reversed by its absolute
            // size in the opposite direction, as a PurchaseReturn under the source's void uid. The
            // reversal points at the entry it corrects and carries the negated cost effect. An
            // entry of +5 units with cost effect 40.00 becomes a decrease of 5 with cost effect
            // -40.00.
            movements.AddRange(entries.Where(entry => !entry.QuantityDelta.IsZero).Select(entry => new StockMovementRequest(
                entry.ProductUid, entry.LocationUid,
                entry.QuantityDelta.IsNegative ? -entry.QuantityDelta : entry.QuantityDelta,
                entry.QuantityDelta.IsNegative ? MovementDirection.Increase : MovementDirection.Decrease,
                MovementReason.PurchaseReturn, StockSourceType.PurchaseReceipt, reversal,
                UnitCost: entry.UnitCostApplied, CorrectsUid: entry.Uid, BatchUid: entry.BatchUid,
                SerialUid: entry.SerialUid, ExactCostEffect: -entry.CostEffect)));
        }

        // Reads only the bill's own financial ledger legs, in uid order, with null debit, credit
        // and description taken as 0, 0 and empty. Postings of its receipts are not read here.
        var postings = writer.Read(connection => CatalogRead.Many(connection,
            "SELECT account_code, coalesce(debit_e4, 0), coalesce(credit_e4, 0), coalesce(description, ''), account_uid FROM financial_ledger WHERE source_uid = ?1 ORDER BY uid;",
            statement => SecurityRowStamp.BindUid(statement, 1, bill.BillUid),
            statement => new LedgerPosting(
                raw.sqlite3_column_int(statement, 0),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), currency),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency),
                ProcurementRead.Text(statement, 3),
                CatalogRead.NullableUid(statement, 4))));
        return new TradeInBillVoid(bill, voidUid, received, movements, receipts, postings);
    }

    /// <summary>
    /// An applied outcome with no blocking document. The receipt uid is the first in the plan, or
    /// Guid.Empty when the plan lists none.
    /// </summary>
    private static BillVoidOutcome Outcome(TradeInBillVoid plan) => new(
        BillVoidVerdict.Applied, plan.VoidUid, plan.Facts.Total, string.Empty,
        plan.Receipts.Count > 0 ? plan.Receipts[0].ReceiptUid : Guid.Empty);

    /// <summary>The void row, the account entry that takes the payable back, and the bill's ledger legs mirrored.</summary>
    private List<FinalisationRow> Rows(
        DatastoreConnection connection, StockMovementInstant instant, Guid actorUid, string reason, TradeInBillVoid plan, OperationKey key)
    {
        var bill = plan.Facts;
        var timestamps = instant.Timestamps;
        // The account entry's uid is drawn first so the void row can point to it through
        // ledger_entry_uid.
        var entryUid = ids.NewId();
        var rows = new List<FinalisationRow>
        {
            new("""
                INSERT INTO purchase_bill_void (
                  uid, bill_uid, bill_number, supplier_uid, branch_uid, reason, total_e4, ledger_entry_uid, user_uid,
                  occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal, operation_uid)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, plan.VoidUid);
                    SecurityRowStamp.BindUid(statement, 2, bill.BillUid);
                    raw.sqlite3_bind_text(statement, 3, bill.DocumentNumber);
                    SecurityRowStamp.BindUid(statement, 4, bill.SupplierUid);
                    SecurityRowStamp.BindUid(statement, 5, branchUid);
                    raw.sqlite3_bind_text(statement, 6, reason);
                    // The void records the bill's full total, the same amount the account entry
                    // below debits.
                    raw.sqlite3_bind_int64(statement, 7, bill.Total.ScaledUnits);
                    SecurityRowStamp.BindUid(statement, 8, entryUid);
                    SecurityRowStamp.BindUid(statement, 9, actorUid);
                    raw.sqlite3_bind_int64(statement, 10, instant.OccurredAtUtc.ToUnixTimeSeconds());
                    raw.sqlite3_bind_int(statement, 11, instant.BusinessDay.DayNumber);
                    raw.sqlite3_bind_int64(statement, 12, SecurityRowStamp.ToMicroseconds(timestamps.SystemClockUtc));
                    raw.sqlite3_bind_int(statement, 13, (int)timestamps.Confidence);
                    raw.sqlite3_bind_int(statement, 14, deviceOrdinal);
                    // A trade-in void passed without an operation uses OperationKey.None, which is
                    // stored as NULL.
                    CatalogRead.BindNullableUid(statement, 15, key == OperationKey.None ? null : key.Value);
                }),
            new("""
                INSERT INTO party_ledger (
                  uid, party_kind, party_uid, entry_type, document_type, document_uid, document_number,
                  description, debit_e4, credit_e4, branch_uid, user_uid, device_ordinal, occurred_at_utc,
                  sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, 0, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, entryUid);
                    raw.sqlite3_bind_int(statement, 2, (int)PartyKind.Supplier);
                    SecurityRowStamp.BindUid(statement, 3, bill.SupplierUid);
                    // The SQL fixes the credit at 0, so this DebitNote debits the supplier with
                    // the whole bill total.
                    raw.sqlite3_bind_int(statement, 4, (int)LedgerEntryType.DebitNote);
                    raw.sqlite3_bind_int(statement, 5, (int)NumberedDocumentType.PurchaseBill);
                    // The entry's document uid is the void, while its number stays the bill's and
                    // its description is the void reason.
                    SecurityRowStamp.BindUid(statement, 6, plan.VoidUid);
                    raw.sqlite3_bind_text(statement, 7, bill.DocumentNumber);
                    raw.sqlite3_bind_text(statement, 8, reason);
                    raw.sqlite3_bind_int64(statement, 9, bill.Total.ScaledUnits);
                    SecurityRowStamp.BindUid(statement, 10, branchUid);
                    SecurityRowStamp.BindUid(statement, 11, actorUid);
                    SaleDocumentRows.BindDeviceAndTime(statement, 12, deviceOrdinal, timestamps);
                }),
        };
        // A bill with no ledger legs gets no mirrored lines.
        if (plan.Postings.Count > 0)
        {
            // PurchasePostings.Reversal mirrors the bill's legs into a journal labelled "purchase
            // bill void". Each mirrored line gets a fresh uid, and the rows are filed under the
            // void's uid.
            var mirrored = PurchasePostings.Reversal(new LedgerJournal(plan.Postings), "purchase bill void");
            rows.AddRange(LedgerRows.For(mirrored, [.. mirrored.Lines.Select(_ => ids.NewId())], NumberedDocumentType.PurchaseBill,
                plan.VoidUid, branchUid, deviceOrdinal, instant.OccurredAtUtc, instant.BusinessDay, timestamps.SystemClockUtc,
                timestamps.Monotonic, timestamps.Confidence));
        }

        return rows;
    }

    private FinalisationRow ReceiptVoidRow(
        DatastoreConnection connection, Guid voidUid, Guid receiptUid, string billNumber, string reason, Guid actorUid,
        StockMovementInstant instant, Guid operationUid)
    {
        // Reads the receipt's number, supplier and total on the write's connection; a null number
        // or total reads as empty or zero.
        var (number, supplierUid, totalE4) = CatalogRead.One(connection,
            "SELECT coalesce(document_number, ''), supplier_uid, coalesce(total_e4, 0) FROM goods_receipt WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, receiptUid),
            statement => (ProcurementRead.Text(statement, 0), ProcurementRead.Uid(statement, 1), raw.sqlite3_column_int64(statement, 2)));
        return new(
            """
            INSERT INTO goods_receipt_void (
              uid, receipt_uid, receipt_number, supplier_uid, branch_uid, reason, total_e4, user_uid,
              occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal, operation_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, voidUid);
                SecurityRowStamp.BindUid(statement, 2, receiptUid);
                raw.sqlite3_bind_text(statement, 3, number);
                SecurityRowStamp.BindUid(statement, 4, supplierUid);
                SecurityRowStamp.BindUid(statement, 5, branchUid);
                // The stored reason names the bill: bill B1 voided for "damaged" gives "voided
                // with bill B1: damaged", formatted without regard to culture.
                raw.sqlite3_bind_text(statement, 6, FormattableString.Invariant($"voided with bill {billNumber}: {reason}"));
                raw.sqlite3_bind_int64(statement, 7, totalE4);
                SecurityRowStamp.BindUid(statement, 8, actorUid);
                raw.sqlite3_bind_int64(statement, 9, instant.OccurredAtUtc.ToUnixTimeSeconds());
                raw.sqlite3_bind_int(statement, 10, instant.BusinessDay.DayNumber);
                raw.sqlite3_bind_int64(statement, 11, SecurityRowStamp.ToMicroseconds(instant.Timestamps.SystemClockUtc));
                raw.sqlite3_bind_int(statement, 12, (int)instant.Timestamps.Confidence);
                raw.sqlite3_bind_int(statement, 13, deviceOrdinal);
                SecurityRowStamp.BindUid(statement, 14, operationUid);
            });
    }

    /// <summary>A void refused inside its write; nothing it built lands.</summary>
    private sealed class VoidRefusal(BillVoidOutcome outcome) : Exception
    {
        /// <summary>
        /// The outcome carried out of the write to VoidAsync's catch, where it is returned.
        /// </summary>
        public BillVoidOutcome Outcome { get; } = outcome;
    }

    /// <summary>
    /// A bill's void as planned before its write: the bill, the void's uid, the stock it received and the
    /// movements that take that stock back out, the receipts saved with it and their voids' uids, and the
    /// ledger legs it posted.
    /// </summary>
    internal sealed record TradeInBillVoid(
        BillVoidFacts Facts,
        Guid VoidUid,
        IReadOnlyList<StockLedgerEntry> Received,
        IReadOnlyList<StockMovementRequest> Movements,
        IReadOnlyList<(Guid ReceiptUid, Guid VoidUid)> Receipts,
        IReadOnlyList<LedgerPosting> Postings);
}
