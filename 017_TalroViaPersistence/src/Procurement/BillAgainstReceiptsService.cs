/*
 * Enters a supplier bill priced from one or more goods receipts and serves the receipt reads that
 * feed it. Read loads receipt headers and lines in a single store read and joins them by receipt
 * uid. EnterAsync first replays an earlier outcome by client key, then checks the receipts, prices
 * the lines, checks the amount paid, resolves the numbering series, works out the due time and
 * prepares any payment, all before writing anything. Only then does it open a journal operation,
 * generate every id, and inside the stock writer's append callback re-check the receipts, allocate
 * the number and build the rows. The callback sets the captured document and payment numbers, and
 * any refusal or failure abandons the operation.
 */
using System.Runtime.CompilerServices;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Application.Procurement;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Procurement;

/// <summary>Enters a supplier bill against goods receipts. It commits the bill, its receipt links and lines,
/// the payable, its ledger postings and an optional payment together in one transaction.</summary>
[EditionFeature(Feature.GoodsInAndProcurement)]
public sealed class BillAgainstReceiptsService : IBillAgainstReceiptsWriter, IBillableReceiptReads, IWritesAuditWithinTransaction
{
    /// <summary>
    /// Serves both the plain store reads, through its Writer, and the transactional append that
    /// commits the bill's rows.
    /// </summary>
    private readonly StockLedgerWriter stock;
    private readonly INumberingSeriesStore series;
    private readonly ISupplierStore suppliers;
    private readonly IStockedProductQuery products;
    /// <summary>
    /// Prepares the optional payment before the transaction and later adds that payment's rows
    /// inside it.
    /// </summary>
    private readonly SupplierPaymentService payments;
    /// <summary>
    /// Holds the operation that is opened before the append and abandoned if the append refuses or
    /// fails.
    /// </summary>
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    private readonly IClock clock;
    private readonly IIdGenerator ids;
    /// <summary>
    /// Maps the clock's instant to a business day, both for the due-date offset and for number
    /// allocation.
    /// </summary>
    private readonly BusinessDayCalendar calendar;
    /// <summary>
    /// Every Money value built here, including replayed ones, is made in this currency.
    /// </summary>
    private readonly Currency currency;
    private readonly Guid branchUid;
    /// <summary>
    /// Stamped, together with the branch uid, onto the header, payable and postings, and keys the
    /// numbering counter store.
    /// </summary>
    private readonly int deviceOrdinal;
    /// <summary>
    /// May be null, in which case AuditsWithinTransaction reports false.
    /// </summary>
    private readonly InTransactionAudit? withinAudit;

    public BillAgainstReceiptsService(
        StockLedgerWriter stock,
        INumberingSeriesStore series,
        ISupplierStore suppliers,
        IStockedProductQuery products,
        SupplierPaymentService payments,
        OperationJournal journal,
        OplogWriter oplog,
        IClock clock,
        IIdGenerator ids,
        BusinessDayCalendar calendar,
        Currency currency,
        Guid branchUid,
        int deviceOrdinal,
        InTransactionAudit? withinAudit = null)
    {
        // withinAudit is not checked, because null is accepted for it.
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(payments);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(calendar);
        this.stock = stock;
        this.series = series;
        this.suppliers = suppliers;
        this.products = products;
        this.payments = payments;
        this.journal = journal;
        this.oplog = oplog;
        this.clock = clock;
        this.ids = ids;
        this.calendar = calendar;
        this.currency = currency;
        this.branchUid = branchUid;
        this.deviceOrdinal = deviceOrdinal;
        this.withinAudit = withinAudit;
    }

    /// <inheritdoc />
    public bool AuditsWithinTransaction => withinAudit != null;

    /// <inheritdoc />
    public IReadOnlyList<BillableReceipt> Read(IReadOnlyList<Guid> receiptUids)
    {
        ArgumentNullException.ThrowIfNull(receiptUids);
        // An empty list returns at once without opening a store read.
        if (receiptUids.Count == 0)
        {
            return Array.Empty<BillableReceipt>();
        }
        (List<ReceiptState> states, List<RawLine> lines) = stock.Writer.Read(
            connection => (States(connection, receiptUids), Lines(connection, receiptUids)));

        // Both queries run inside one store read. Each header then takes the lines whose
        // ReceiptUid matches its own, so a receipt with no lines gets an empty list. Named uids
        // missing from the store are simply absent from the result, and callers compare the result
        // with the named list. Stored integers become Quantity in the product's base unit and
        // Money in the service currency. UnitOf throws for an unknown product, which aborts the
        // whole read.
        var result = new List<BillableReceipt>();
        result.AddRange(states.Select(header => header.With(
        [
                ..lines.Where(line => line.ReceiptUid == header.ReceiptUid).Select(line => new BillableReceiptLine(
                    line.ReceiptUid, header.DocumentNumber, line.LineUid, line.LineNo, line.ProductUid,
                    line.ProductName, Quantity.FromScaledUnits(line.QuantityE6, UnitOf(line.ProductUid)),
                    Money.FromScaledUnits(line.UnitCostE4, currency), Money.FromScaledUnits(line.LineTotalE4, currency),
                    line.BatchUid,
                    line.PackUnitCode,
                    line.PackFactor,
                    line.PackQuantity,
                    products.Find(line.ProductUid)?.ProductUnit)),
        ])));
        return result;
    }

    /// <inheritdoc />
    public async Task<EnterBillOutcome> EnterAsync(Guid actorUid, EnterBill request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A repeated request with the same non-empty client key returns the stored outcome, marked
        // Replayed, instead of entering a second bill. A key with no stored bill falls through to
        // a fresh entry.
        if (request.ClientKey != Guid.Empty && Replay(request.ClientKey) is { } replayed)
        {
            return replayed;
        }

        IReadOnlyList<Guid> named = request.ReceiptUids;
        // This read happens outside the transaction. It gives the first check, and its lines are
        // reused by the re-check inside the append.
        IReadOnlyList<BillableReceipt> found = Read(named);
        if (BillableReceipts.Refusal(request.SupplierUid, named, found, currency) is { } refused)
        {
            return refused;
        }

        // Prices the lines of the named receipts against the requested prices. Any fault other
        // than None becomes the bill's refusal verdict, and nothing is written.
        BillPricing pricing = BillAgainstReceiptsPricing.Price(BillableReceipts.LinesOf(named, found), request.Prices, currency, out BillPricingFault fault);
        if (fault != BillPricingFault.None)
        {
            return EnterBillOutcome.Refused(BillableReceipts.VerdictOf(fault), currency);
        }

        Money zero = Money.Zero(currency);
        // A bill against receipts carries no discount, charges or tax of its own: its total is its priced lines.
        PurchaseTotals totals = new(pricing.BillTotal, zero, zero, zero, pricing.BillTotal);
        // An absent, zero or negative amount paid counts as zero, so no payment is prepared. A
        // positive amount is rebuilt in the service currency. With a total of 100.00, a payment of
        // 120.00 is refused as PaidExceedsTotal, while 100.00 is accepted.
        Money paid = request.AmountPaid is not { ScaledUnits: > 0 } amountPaid
            ? Money.Zero(currency)
            : Money.FromScaledUnits(amountPaid.ScaledUnits, currency);
        if (paid > totals.Total)
        {
            return EnterBillOutcome.Refused(EnterBillVerdict.PaidExceedsTotal, currency);
        }

        // An earlier bill with the same supplier bill number does not refuse this one; its number
        // is only reported in the outcome as DuplicateOfDocumentNumber.
        string duplicateOf = suppliers.EarlierBillWith(request.SupplierUid, request.SupplierBillNumber ?? string.Empty);
        // The series is resolved per branch with no register. A missing definition, or one that
        // fails to build, refuses before any operation is opened.
        NumberingSeriesDefinition? definition = NumberingSeriesResolver.Resolve(series, NumberedDocumentType.PurchaseBill, branchUid, registerUid: null);
        if (definition is null || !definition.TryBuild(out NumberingSeries numbers, out _))
        {
            return EnterBillOutcome.Refused(EnterBillVerdict.NoNumberingSeries, currency);
        }

        // The bill takes its location from the first found receipt and its received time from the
        // latest receipt.
        Guid locationUid = found[0].LocationUid;
        DateTimeOffset received = found.Max(receipt => receipt.ReceivedAtUtc);
        // The due time is the bill's date plus the supplier's payment terms, as the preview shows it, at the
        // moment of entry's time of day, in Unix seconds.
        int fromToday = request.BillDate.DayNumber - calendar.DayOf(clock.Effective).DayNumber;
        // For example, if today's business day is day 500, the bill date is day 498 and the terms
        // are 30 days, then 28 days are added to the current instant. An unknown supplier
        // contributes zero days of terms.
        long dueAtUtc = clock.Effective.AddDays(fromToday + (suppliers.Find(request.SupplierUid)?.PaymentTermsDays ?? 0)).ToUnixTimeSeconds();
        // A payment is prepared only when something is paid. AtSave can refuse it, and its rows
        // are produced later inside the transaction.
        SupplierPaymentService.PaymentAtSave? payment = paid.ScaledUnits == 0
            ? null
            : payments.AtSave(request.SupplierUid, paid, request.PaymentMethodName, request.AccountUid, request.PaidFromCashDrawer, request.AllowOverdraft, null);
        // The funds still available are reported on the drawer field or on the account field,
        // according to PaidFromCashDrawer, and the other field is left null.
        if (payment?.Refused is { } paymentRefused)
        {
            return EnterBillOutcome.Refused(PaymentVerdict(paymentRefused), currency) with
            {
                AvailableInDrawer = request.PaidFromCashDrawer ? payment.Available : null,
                AvailableInAccount = request.PaidFromCashDrawer ? null : payment.Available,
            };
        }

        // The postings are built from the receipts' value and the bill total. The gap between
        // those two values is reported as the outcome's Difference.
        LedgerJournal billJournal = PurchasePostings.BillAgainstReceipts(pricing.ReceiptsValue, totals.Total);
        // The operation is opened before the transaction; Complete inside the transaction closes it
        // with the bill.
        OpenOperation operation = journal.Open(deviceOrdinal, OplogEntityKind.PurchaseBill, clock.Effective);

        // All ids are generated before the append. The link, line and posting uids pair by index
        // with the named receipts, the priced lines and the journal's postings in the loops below.
        Guid billUid = ids.NewId();
        List<Guid> linkUids = named.Select(_ => ids.NewId()).ToList();
        List<Guid> lineUids = pricing.Lines.Select(_ => ids.NewId()).ToList();
        Guid payableUid = ids.NewId();
        List<Guid> postingUids = billJournal.Postings.Select(_ => ids.NewId()).ToList();

        // The distinct-supplier guard and NoBillExpected are re-checked against the committed
        // state inside the transaction (a refusal inside carries this outcome back).
        string documentNumber = string.Empty;
        // Both numbers are set only inside the callback. Outcome reads them, so they are filled
        // before the audit and before the final return.
        string paymentNumber = string.Empty;
        // A refusal or failure anywhere in the append abandons the open operation.
        try
        {
        await stock.AppendAsync(
            new StockMovementContext(actorUid, null),
            [],
            (connection, instant) =>
            {
                // Re-reads the headers inside the transaction and reattaches the lines from the
                // earlier read by receipt uid. Running Refusal again catches a receipt that was
                // voided, billed or marked no-bill-expected after the first read.
                List<BillableReceipt> locked = States(connection, named).Select(state => state.With(found.First(receipt => receipt.ReceiptUid == state.ReceiptUid).Lines)).ToList();
                if (BillableReceipts.Refusal(request.SupplierUid, named, locked, currency) is { } refusal)
                {
                    // Throwing leaves the callback so that nothing is committed. The catch below
                    // turns this back into the refusal outcome.
                    throw new BillRefusal(refusal);
                }

                // The number reserves only now, inside the transaction: a guarded refusal burns nothing.
                NumberAllocation allocation = new NumberingAllocator(new SqliteNumberingCounterStore(connection, deviceOrdinal))
                    .Allocate(numbers, instant.Timestamps.OccurredAtUtc, calendar);
                // Kept for the outcome and the audit. The allocation also supplies the header's
                // number and the payable's reference.
                documentNumber = allocation.DocumentNumber;

                // Rows are added in this order: the header, one link per named receipt, one line
                // per priced line, the payable, the ledger postings, then any payment rows. The
                // list is returned for the append to write.
                var rows = new List<FinalisationRow>();
                // The header records the client key and Receipts as its stock source, which are
                // the two columns Replay searches on.
                rows.Add(PurchaseBillRows.Bill(
                    new BillHeader(
                        billUid,
                        allocation.DocumentNumber,
                        allocation.Number,
                        SeriesUid: definition.Uid,
                        request.SupplierBillNumber ?? string.Empty,
                        request.SupplierUid,
                        locationUid,
                        string.Empty,
                        totals,
                        PaidE4: zero,
                        request.Note ?? string.Empty,
                        actorUid,
                        received,
                        DueAtUtc: dueAtUtc,
                        operation.Key.Value,
                        BillStockSource.Receipts,
                        BillDate: request.BillDate,
                        ClientKey: request.ClientKey),
                    instant,
                    branchUid,
                    deviceOrdinal));
                for (int i = 0; i < named.Count; i++)
                {
                    rows.Add(PurchaseBillRows.Link(linkUids[i], billUid, named[i]));
                }
                // Bill line numbers start at 1. Quantities are stored in the product's base unit,
                // while the pack code, factor and count are carried over from the receipt line.
                for (int i = 0; i < pricing.Lines.Count; i++)
                {
                    PricedBillLine line = pricing.Lines[i];
                    rows.Add(PurchaseBillRows.Line(
                        lineUids[i],
                        billUid,
                        i + 1,
                        line.Receipt.ProductUid,
                        line.Receipt.BatchUid,
                        quantityE6: line.Receipt.Quantity.ToBase().ScaledUnits,
                        unitCostE4: line.BillUnitPrice,
                        zero,
                        line.BillLineTotal,
                        line.Receipt.ReceiptLineUid,
                        packUnitCode: line.Receipt.PackUnitCode,
                        packFactor: line.Receipt.PackFactor,
                        packQuantity: line.Receipt.PackQuantity));
                }
                // The payable is raised for the full bill total, whether or not a payment is made
                // at save.
                rows.Add(PurchaseBillRows.Payable(payableUid, request.SupplierUid, allocation.DocumentNumber, billUid, totals.Total, actorUid, instant, branchUid, deviceOrdinal));
                rows.AddRange(LedgerRows.For(
                    billJournal,
                    postingUids,
                    NumberedDocumentType.SupplierBill,
                    billUid,
                    branchUid,
                    deviceOrdinal,
                    instant.Timestamps.OccurredAtUtc,
                    instant.BusinessDay,
                    instant.Timestamps.SystemClockUtc,
                    instant.Timestamps.Monotonic,
                    instant.Timestamps.Confidence));

                // Payment rows need the open connection and yield the payment's own document
                // number, which is captured for the outcome.
                if (payment is not null)
                {
                    rows.AddRange(payment.Rows(connection, instant, actorUid, billUid, out string number));
                    paymentNumber = number;
                }
                PurchaseBillRows.Complete(connection, oplog, ids, billUid, operation, instant, deviceOrdinal);
                // Runs after both numbers are set, so the audited outcome matches the one returned
                // after commit.
                AuditWithin.AppendAll(withinAudit, connection, request.AuditWithin,
                    Outcome(), instant.Timestamps);
                return rows;
            },
            cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (BillRefusal refusal)
        {
            // A guarded refusal inside the transaction returns its outcome after the operation is
            // abandoned. The document number was allocated inside that same refused callback.
            journal.Abandon(operation, clock.Effective);
            return refusal.Outcome;
        }
        catch
        {
            // Any other failure also abandons the operation before it is rethrown.
            journal.Abandon(operation, clock.Effective);
            throw;
        }

        return Outcome();

        // The balance is the total less the amount paid now; for example, a total of 150.00 with
        // 50.00 paid leaves 100.00. With no payment, the payment uid is Guid.Empty and the payment
        // number stays empty.
        EnterBillOutcome Outcome()
            => new(EnterBillVerdict.Applied, billUid, documentNumber, totals.Total, pricing.ReceiptsValue, pricing.Difference,
                totals.Total - paid,
                DuplicateOfDocumentNumber: duplicateOf,
                PaymentUid: payment?.PaymentUid ?? Guid.Empty,
                PaymentNumber: paymentNumber,
                OverdrawnFrom: payment?.OverdrawnFrom);
    }

    /// <summary>A payment refused at the bill's save, as the bill's own refusal.</summary>
    private static EnterBillVerdict PaymentVerdict(SupplierPaymentVerdict verdict) => verdict switch
    {
        SupplierPaymentVerdict.NoNumberingSeries => EnterBillVerdict.NoPaymentSeries,
        SupplierPaymentVerdict.ExceedsDrawer => EnterBillVerdict.ExceedsDrawer,
        SupplierPaymentVerdict.DrawerNotPermitted => EnterBillVerdict.DrawerNotPermitted,
        _ => EnterBillVerdict.InsufficientFunds,
    };

    /// <summary>
    /// Finds a bill by client key among bills sourced from receipts. The receipts' value is summed
    /// from the receipt lines the bill's lines point at. The accrued amount is the stored amount
    /// paid, plus allocations (with reversing payments subtracted), plus purchase returns. The
    /// reported payment is the earliest allocated payment that is neither a reversal nor marked as
    /// credit applied.
    /// </summary>
    private EnterBillOutcome? Replay(Guid clientKey)
    {
        return stock.Writer.Read<EnterBillOutcome?>(connection =>
        {
            // This stays null when no bill carries the key, and EnterAsync then proceeds with a
            // fresh entry.
            EnterBillOutcome? found = null;
            SqlitePurchaseOrderReads.Read(
                connection,
                FormattableString.Invariant(FormattableStringFactory.Create(
                    """
                    SELECT b.uid, b.document_number, b.total_e4,
                           COALESCE((SELECT sum(gl.line_total_e4) FROM purchase_bill_line bl
                                      JOIN goods_receipt_line gl ON gl.uid = bl.receipt_line_uid
                                     WHERE bl.bill_uid = b.uid), 0),
                           b.amount_paid_e4 + {0},
                           COALESCE((SELECT p.uid FROM supplier_payment_allocation a JOIN supplier_payment p ON p.uid = a.payment_uid
                                      WHERE a.bill_uid = b.uid AND p.reverses_uid IS NULL AND COALESCE(p.credit_applied, 0) = 0 ORDER BY p.occurred_at_utc LIMIT 1),
                                    x'00000000000000000000000000000000'),
                           COALESCE((SELECT p.document_number FROM supplier_payment_allocation a JOIN supplier_payment p ON p.uid = a.payment_uid
                                      WHERE a.bill_uid = b.uid AND p.reverses_uid IS NULL AND COALESCE(p.credit_applied, 0) = 0 ORDER BY p.occurred_at_utc LIMIT 1), '')
                    FROM purchase_bill b
                    WHERE b.client_key = ?1 AND b.stock_moved_by = {1};
                    """,
                    "(COALESCE((\n  SELECT sum(CASE WHEN p.reverses_uid IS NULL THEN a.amount_e4 ELSE -a.amount_e4 END)\n  FROM supplier_payment_allocation a\n  JOIN supplier_payment p ON p.uid = a.payment_uid\n  WHERE a.bill_uid = b.uid\n), 0) + COALESCE((SELECT sum(r.total_e4) FROM purchase_return r WHERE r.bill_uid = b.uid), 0))",
                    (int)BillStockSource.Receipts)),
                statement => SQLitePCL.raw.sqlite3_bind_text(statement, 1, clientKey.ToString("N")),
                row =>
                {
                    Money total = Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(row, 2), currency);
                    Money receipts = Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(row, 3), currency);
                    // Column 4 is the stored amount paid with the allocation and return expression
                    // added on.
                    Money accrued = Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(row, 4), currency);
                    // The balance never goes negative. For example, a total of 100.00 with 40.00
                    // accrued leaves 60.00, while 110.00 accrued leaves zero. The duplicate number
                    // is not recomputed on replay.
                    found = new EnterBillOutcome(
                        EnterBillVerdict.Applied,
                        ProcurementRead.Uid(row, 0),
                        ProcurementRead.Text(row, 1),
                        total,
                        receipts,
                        total - receipts,
                        accrued >= total ? Money.Zero(currency) : total - accrued,
                        DuplicateOfDocumentNumber: string.Empty,
                        PaymentUid: ProcurementRead.Uid(row, 5),
                        PaymentNumber: ProcurementRead.Text(row, 6),
                        Replayed: true);
                });
            return found;
        });
    }

    /// <summary>The committed states of the named receipts, materialised inside the store's read — each row
    /// copied out before the next statement executes, so the rows a statement exposes are not read
    /// after a later statement has been prepared.</summary>
    private static List<ReceiptState> States(DatastoreConnection connection, IReadOnlyList<Guid> receiptUids)
    {
        // Adds one bound argument per uid and joins their placeholders with commas for the IN
        // list. A duplicated uid therefore binds twice but matches its row only once.
        SqlArguments uids = new();
        var placeholders = string.Join(",", receiptUids.Select(uids.Add));
        // A receipt counts as voided if any void row exists for it. The live bill number comes
        // from the substituted expression and is empty when that expression yields null.
        var states = new List<ReceiptState>();
        SqlitePurchaseOrderReads.Read(
            connection,
            FormattableString.Invariant(FormattableStringFactory.Create(
                """
                SELECT r.uid, r.document_number, r.supplier_uid, r.location_uid, r.received_at_utc,
                       EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid),
                       r.no_bill_expected,
                       COALESCE({0}, '')
                FROM goods_receipt r
                WHERE r.uid IN ({1});
                """,
                SqliteGoodsReceiptBillLinks.Instance.LiveBillNumberSql("r.uid"),
                placeholders)),
            uids,
            row => states.Add(new ReceiptState(
                ProcurementRead.Uid(row, 0),
                ProcurementRead.Text(row, 1),
                ProcurementRead.Uid(row, 2),
                ProcurementRead.Uid(row, 3),
                DateTimeOffset.FromUnixTimeSeconds(SQLitePCL.raw.sqlite3_column_int64(row, 4)),
                SQLitePCL.raw.sqlite3_column_int(row, 5) != 0,
                SQLitePCL.raw.sqlite3_column_int(row, 6) != 0,
                ProcurementRead.Text(row, 7))));
        return states;
    }

    /// <summary>
    /// Uses the same parameter scheme as States. The LEFT JOIN keeps a line whose product row is
    /// missing, giving it an empty name, and lines of all receipts come back ordered by line_no.
    /// </summary>
    private static List<RawLine> Lines(DatastoreConnection connection, IReadOnlyList<Guid> receiptUids)
    {
        SqlArguments uids = new();
        var placeholders = string.Join(",", receiptUids.Select(uids.Add));
        var lines = new List<RawLine>();
        SqlitePurchaseOrderReads.Read(
            connection,
            FormattableString.Invariant(FormattableStringFactory.Create(
                """
                SELECT l.receipt_uid, l.uid, l.line_no, l.product_uid, COALESCE(p.name, ''), l.quantity_e6,
                       l.unit_cost_e4, l.line_total_e4, l.batch_uid,
                       l.unit_code, l.unit_factor, l.unit_quantity_e6
                FROM goods_receipt_line l
                LEFT JOIN product p ON p.uid = l.product_uid
                WHERE l.receipt_uid IN ({0})
                ORDER BY l.line_no;
                """,
                placeholders)),
            uids,
            row => lines.Add(new RawLine(
                ProcurementRead.Uid(row, 0), ProcurementRead.Uid(row, 1), SQLitePCL.raw.sqlite3_column_int(row, 2), ProcurementRead.Uid(row, 3),
                ProcurementRead.Text(row, 4), SQLitePCL.raw.sqlite3_column_int64(row, 5),
                SQLitePCL.raw.sqlite3_column_int64(row, 6), SQLitePCL.raw.sqlite3_column_int64(row, 7),
                ProcurementRead.OptionalUid(row, 8),
                PackedLineColumns.Code(row, 9), PackedLineColumns.Factor(row, 10), PackedLineColumns.Count(row, 11))));
        return lines;
    }

    /// <summary>
    /// An unknown product throws rather than guessing a unit, which fails Read and any EnterAsync
    /// that called it.
    /// </summary>
    private Unit UnitOf(Guid productUid) => products.Find(productUid)?.BaseUnit
        ?? throw new InvalidOperationException($"Product {productUid} on a goods receipt does not exist (X-INT-03).");

    // A receipt's committed state inside the operation's transaction — everything the single guarded check
    // re-reads, so two devices cannot quote the same receipt into two bills.
    private sealed record ReceiptState(
        Guid ReceiptUid,
        string DocumentNumber,
        Guid SupplierUid,
        Guid LocationUid,
        DateTimeOffset ReceivedAtUtc,
        bool IsVoided,
        bool NoBillExpected,
        string LiveBillNumber)
    {
        /// <summary>
        /// Pairs the committed header with lines that were read separately, so the check inside the
        /// transaction can reuse lines from the earlier read.
        /// </summary>
        internal BillableReceipt With(IReadOnlyList<BillableReceiptLine> lines) => new(ReceiptUid, DocumentNumber, SupplierUid, LocationUid, ReceivedAtUtc, IsVoided, NoBillExpected, LiveBillNumber, lines);
    }

    /// <summary>
    /// Holds the raw column values of a receipt line before Read converts them into Quantity and
    /// Money.
    /// </summary>
    private sealed record RawLine(
        Guid ReceiptUid,
        Guid LineUid,
        int LineNo,
        Guid ProductUid,
        string ProductName,
        long QuantityE6,
        long UnitCostE4,
        long LineTotalE4,
        Guid? BatchUid,
        string PackUnitCode,
        long PackFactor,
        decimal? PackQuantity);

    /// <summary>
    /// Carries a refusal outcome out of the append callback, so the operation can be abandoned and
    /// the outcome returned rather than thrown.
    /// </summary>
    private sealed class BillRefusal(EnterBillOutcome outcome) : Exception
    {
        public EnterBillOutcome Outcome { get; } = outcome;
    }
}
