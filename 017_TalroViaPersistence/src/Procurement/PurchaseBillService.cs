/*
 * Records a supplier purchase as one atomic write: a goods receipt, stock movements, batch and
 * device rows, the bill with its lines, a payable, ledger postings and, optionally, a payment made
 * at save. RecordAsync validates the supplier, lines, numbering series, discount and payment, then
 * checks for a replay by client key. Devices are admitted and a delivery plan is built before
 * anything is written. All rows are then produced inside the StockLedgerWriter.AppendAsync
 * callback, so they commit with the stock movements or not at all. Every exit after the journal
 * operation is opened either completes it in the callback or abandons it in a catch.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Application.Procurement;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Devices;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Procurement;

/// <summary>Records a supplier's bill together with the goods receipt behind it, in one transaction.</summary>
public sealed class PurchaseBillService : IPurchaseBillWriter, IWritesAuditWithinTransaction
{
    /// <summary>
    /// Used three ways: AppendAsync runs the single write transaction, Effective is passed to the
    /// journal on open and abandon, and Writer serves the replay read.
    /// </summary>
    private readonly TalroVia.Persistence.Inventory.StockLedgerWriter stock;
    private readonly INumberingSeriesStore series;
    private readonly ISupplierStore suppliers;
    /// <summary>
    /// Built in the constructor from the batch store and id generator; it plans batch and
    /// consignment rows for each receipt.
    /// </summary>
    private readonly DeliveryStock delivery;
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    private readonly IClock clock;
    private readonly IIdGenerator ids;
    private readonly BusinessDayCalendar calendar;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly int deviceOrdinal;
    private readonly SupplierPaymentService? payments;
    private readonly IPurchasedDevices devices;
    /// <summary>
    /// These settings are delegates, so each call reads the current value and a changed setting
    /// applies without rebuilding the service.
    /// </summary>
    private readonly Func<string> country;
    private readonly Func<long> overReceiptTolerancePercent;
    /// <summary>
    /// Optional; when null, AuditsWithinTransaction reports false and no audit is written inside
    /// the transaction.
    /// </summary>
    private readonly InTransactionAudit? withinAudit;
    private readonly IStockedProductQuery products;
    private readonly Func<bool> requireLotAndExpiry;

    public PurchaseBillService(TalroVia.Persistence.Inventory.StockLedgerWriter stock, INumberingSeriesStore series, ISupplierStore suppliers,
        IStockedProductQuery products, IBatchStore batches, IFinancialAccountStore accounts, OperationJournal journal, OplogWriter oplog,
        IClock clock, IIdGenerator ids, BusinessDayCalendar calendar, Currency currency, Guid branchUid, int deviceOrdinal,
        SupplierPaymentService? payments = null, IPurchasedDevices? devices = null, Func<string>? country = null,
        Func<long>? overReceiptTolerancePercent = null, Func<bool>? requireLotAndExpiry = null, InTransactionAudit? withinAudit = null)
    {
        // Only the required collaborators are checked; every optional one below gets a neutral
        // default instead.
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(calendar);

        this.stock = stock;
        this.series = series;
        this.suppliers = suppliers;
        // The batch store is handed to DeliveryStock and is not kept as a field of its own.
        delivery = new(batches, ids);
        this.products = products;
        // By default, lot and expiry are not demanded on receipt lines.
        this.requireLotAndExpiry = requireLotAndExpiry ?? (static () => false);
        this.journal = journal;
        this.oplog = oplog;
        this.clock = clock;
        this.ids = ids;
        this.calendar = calendar;
        this.currency = currency;
        this.branchUid = branchUid;
        this.deviceOrdinal = deviceOrdinal;
        this.payments = payments;
        // Without a device service, NoPurchasedDevices stands in, so the device calls below need
        // no null checks.
        this.devices = devices ?? NoPurchasedDevices.Instance;
        this.country = country ?? (static () => string.Empty);
        // A zero tolerance is the default, so order checks allow no over-receipt.
        this.overReceiptTolerancePercent = overReceiptTolerancePercent ?? (static () => 0L);
        this.withinAudit = withinAudit;
    }

    /// <inheritdoc />
    public bool AuditsWithinTransaction => withinAudit is not null;

    /// <inheritdoc />
    public async Task<PurchaseOutcome> RecordAsync(
        Guid actorUid,
        RecordPurchase request,
        CancellationToken cancellationToken = default)
    {
        // Checks run cheapest first, and each refusal returns before any id is minted or the
        // journal is touched.
        ArgumentNullException.ThrowIfNull(request);
        // The supplier must exist and be Active; the matched record is kept because its payment
        // terms set the due date inside the transaction.
        if (suppliers.Find(request.SupplierUid) is not { Status: SupplierStatus.Active } supplier)
        {
            return PurchaseOutcome.Refused(PurchaseVerdict.UnknownSupplier, currency);
        }

        if (request.Lines.Count == 0)
        {
            return PurchaseOutcome.Refused(PurchaseVerdict.NoLines, currency);
        }

        // Each request line becomes a receipt line at the same index, with the quantity converted
        // to base units when specified and the order line looked up by position. A negative line
        // total is passed on as null rather than as the amount.
        List<GoodsReceiptLine> receiptLines = [.. request.Lines.Select((line, index) => new GoodsReceiptLine(
            line.ProductUid,
            line.Quantity.IsSpecified ? line.Quantity.ToBase() : line.Quantity,
            line.NetUnitCost,
            request.OrderLineOf(index),
            line.ExpiresOn,
            line.BatchNo ?? string.Empty,
            line.LineTotal.IsNegative ? null : line.LineTotal,
            line.PackUnitCode,
            line.PackFactor,
            line.PackQuantity))];

        // Refusals about the shape of the lines come first, before the order is checked.
        List<StockedProduct> stocked = new(receiptLines.Count);
        // Stops at the first bad line and reports its index. The stocked list stays parallel to
        // receiptLines, and device preparation and delivery planning rely on that.
        for (int index = 0; index < receiptLines.Count; index++)
        {
            if (products.Find(receiptLines[index].ProductUid) is not { } product)
            {
                return PurchaseOutcome.Refused(PurchaseVerdict.UnknownProduct, currency, refusedLine: index);
            }

            // Receipt verdicts are mapped through Verdict. Only LotOrExpiryRequired also attaches
            // a finding that describes the offending line.
            if (GoodsReceiptService.Refusal(receiptLines[index], product, request.DevicesOf(index), requireLotAndExpiry()) is { } refusal)
            {
                return PurchaseOutcome.Refused(Verdict(refusal), currency, refusal == GoodsReceiptVerdict.LotOrExpiryRequired
                    ? [GoodsReceiptService.Finding(index, receiptLines[index], product, requireLotAndExpiry())] : null, index);
            }

            stocked.Add(product);
        }

        // Both series must resolve before anything is written. The receipt series is checked
        // first, so when both are missing the refusal is NoReceiptSeries.
        if (!TryResolve(NumberedDocumentType.GoodsReceipt, out NumberingSeriesDefinition receiptSeries, out NumberingSeries receiptNumbers))
        {
            return PurchaseOutcome.Refused(PurchaseVerdict.NoReceiptSeries, currency);
        }

        if (!TryResolve(NumberedDocumentType.PurchaseBill, out NumberingSeriesDefinition billSeries, out NumberingSeries billNumbers))
        {
            return PurchaseOutcome.Refused(PurchaseVerdict.NoNumberingSeries, currency);
        }

        // Subtotal is the sum of line totals. For example, lines of 30.00 and 20.00 with a 5.00
        // discount give a total of 45.00, while a 60.00 discount is refused.
        Money subtotal = receiptLines.Aggregate(Money.Zero(currency), (sum, line) => sum + line.LineTotal);
        Money discount = request.BillDiscount;
        if (discount.IsNegative || discount > subtotal)
        {
            return PurchaseOutcome.Refused(PurchaseVerdict.DoesNotReconcile, currency);
        }

        PurchaseTotals totals = new(subtotal, discount, Money.Zero(currency), Money.Zero(currency), subtotal - discount);
        // The receipt is valued before the bill discount, so with the example above it records
        // 50.00 while the bill totals 45.00.
        Money receiptValue = subtotal;

        // The payment, when one was made at the counter, is recorded against this same bill in this same commit, so an interruption
        // leaves either both or neither.
        SupplierPaymentService.PaymentAtSave? payment = null;
        Money paid = Money.Zero(currency);
        // Only a positive amount triggers a payment; zero or a negative amount leaves paid at zero
        // and skips the payment checks.
        if (request.AmountPaid.ScaledUnits > 0)
        {
            // The comparison is against the discounted total: paying 50.00 on a 45.00 bill is
            // refused.
            if (request.AmountPaid > totals.Total)
            {
                return PurchaseOutcome.Refused(PurchaseVerdict.PaidExceedsTotal, currency);
            }

            if (payments is null)
            {
                return PurchaseOutcome.Refused(PurchaseVerdict.NoPaymentSeries, currency);
            }

            payment = payments.AtSave(request.SupplierUid, request.AmountPaid, request.PaymentMethodName, request.AccountUid,
                request.PaidFromCashDrawer, request.AllowOverdraft, null);
            // The available figure goes into the drawer field or the account field according to
            // where the payment was to come from.
            if (payment.Refused is { } refusedAs)
            {
                return PurchaseOutcome.Refused(PaymentVerdict(refusedAs), currency) with
                {
                    AvailableInDrawer = request.PaidFromCashDrawer ? payment.Available : null,
                    AvailableInAccount = request.PaidFromCashDrawer ? null : payment.Available,
                };
            }

            // The balance reported later is the total minus this allocated amount.
            paid = payment.Allocated;
        }

        // A bill already stored under this key is returned as it stands, and nothing new is
        // written. This lookup runs after validation and payment preparation.
        if (request.ClientKey is { } clientKey && clientKey != Guid.Empty && Replay(clientKey) is { } replayed)
        {
            return replayed;
        }

        // The receipt id is minted here because both device preparation and delivery planning need
        // it before the transaction.
        Guid receiptUid = ids.NewId();

        // Device admission runs before the transaction: a line's devices are checked and costed
        // here, and a refusal names what was wrong with them.
        IDeviceCargo? cargo = null;
        if (request.HasDevices)
        {
            // One device input per receipt line, in the same order; a line with no devices passes
            // an empty list.
            PreparedDevices prepared = devices.Prepare(
                [.. receiptLines.Select((line, index) => new DeviceLineInput(line.ProductUid, line.Quantity, line.LineTotal, request.DevicesOf(index) ?? []))],
                stocked, request.LocationUid, request.SupplierUid, receiptUid, country.Invoke());
            if (prepared.Fault != DeviceFault.None)
            {
                return DeviceRefusal(prepared);
            }

            cargo = prepared.Cargo;
        }

        // The receive command is used only for the order check and for building the receipt row
        // inside the transaction.
        ReceiveGoods receipt = new(Guid.Empty, request.SupplierUid, request.OrderUid, request.LocationUid, request.ReceivedAtUtc,
            request.DeliveryReference, request.Note, receiptLines, request.Devices);

        // A null plan means a lot's expiry disagrees with what is on record, and lotRefused names
        // the line.
        DeliveryPlan? plan = delivery.PlanReceipt(receiptLines, stocked, request.SupplierUid, request.LocationUid, receiptUid, false, out int? lotRefused);
        if (plan is null)
        {
            return PurchaseOutcome.Refused(PurchaseVerdict.LotExpiryDiffers, currency, refusedLine: lotRefused);
        }

        // When the cargo holds devices, it supplies the movements; otherwise the plan does.
        IReadOnlyList<StockMovementRequest> movements = cargo is { IsEmpty: false }
            ? cargo.Movements(plan, receiptUid, request.LocationUid, stocked)
            : plan.MovementsFor(receiptUid);

        // Every path that returns after this point without applying must abandon the operation,
        // as the refusal handlers do.
        OpenOperation operation = journal.Open(deviceOrdinal, OplogEntityKind.PurchaseBill, stock.Effective);

        // All ids are minted before the transaction, so the callback works with fixed values that
        // the final outcome can report.
        Guid billUid = ids.NewId();
        // These numbers are assigned inside the callback and read after it returns; until then
        // they stay empty.
        string receiptNumber = string.Empty;
        string billNumber = string.Empty;
        // A matching supplier bill number is reported in the outcome only, as on Enter a bill; it does not stop the purchase.
        string duplicateOf = suppliers.EarlierBillWith(request.SupplierUid, request.SupplierBillNumber ?? string.Empty);
        string paymentNumber = string.Empty;
        Guid linkUid = ids.NewId();
        // Per-line id lists are parallel to receiptLines by index, and each bill line points at
        // the receipt line with the same index.
        List<Guid> receiptLineUids = [.. receiptLines.Select(_ => ids.NewId())];
        List<Guid> billLineUids = [.. receiptLines.Select(_ => ids.NewId())];
        Guid payableUid = ids.NewId();
        // The postings are computed once from the bill total, and one id is minted per posting so
        // the ledger rows get stable ids.
        LedgerJournal billJournal = PurchasePostings.Bill(totals.Total, Money.Zero(currency), default);
        List<Guid> postingUids = [.. billJournal.Postings.Select(_ => ids.NewId())];

        try
        {
            // The callback runs inside the transaction that appends the movements, and every row
            // it returns commits with them. A throw from inside unwinds the whole transaction.
            await stock.AppendAsync(new StockMovementContext(actorUid, null), movements, (connection, instant) =>
            {
                // Numbers are drawn through the same connection, so a rolled-back purchase
                // consumes no number. The receipt number is allocated before the bill number.
                NumberingAllocator allocator = new(new SqliteNumberingCounterStore(connection, deviceOrdinal));
                NumberAllocation receiptAllocation = allocator.Allocate(receiptNumbers, instant.Timestamps.OccurredAtUtc, calendar);
                NumberAllocation billAllocation = allocator.Allocate(billNumbers, instant.Timestamps.OccurredAtUtc, calendar);
                receiptNumber = receiptAllocation.DocumentNumber;
                billNumber = billAllocation.DocumentNumber;

                // The bill date is the requested receipt time, falling back to the transaction
                // time. With 30-day terms the due date is that time plus 30 days in Unix seconds,
                // and with no terms it is 0.
                DateTimeOffset occurredAt = request.ReceivedAtUtc ?? instant.Timestamps.OccurredAtUtc;
                long dueAt = supplier.PaymentTermsDays > 0
                    ? occurredAt.AddDays(supplier.PaymentTermsDays).ToUnixTimeSeconds()
                    : 0;

                FinalisationRow? statusRow = null;
                if (request.OrderUid is { } orderUid)
                {
                    // The order is read inside the transaction so the check sees committed state.
                    // A missing order or a failed check throws OrderRefusal, which discards
                    // everything written so far.
                    OrderSnapshot order = OrderSnapshot.Read(connection, orderUid)
                        ?? throw new OrderRefusal(PurchaseVerdict.UnknownOrder);
                    if (GoodsReceiptService.AgainstOrder(order, receipt, overReceiptTolerancePercent()) is { } refused)
                    {
                        throw new OrderRefusal(Verdict(refused.Verdict));
                    }

                    // A status row is written only when the receipt moves the order to a different
                    // status.
                    PurchaseOrderStatus next = GoodsReceiptService.StatusAfter(order, receiptLines);
                    if (next != order.Status)
                    {
                        statusRow = GoodsReceiptService.OrderStatusRow(orderUid, next);
                    }
                }

                // The capacity is only a size hint. The receipt row is added first.
                List<FinalisationRow> writes = new(receiptLines.Count * 2 + 8)
                {
                    GoodsReceiptService.ReceiptRow(receiptUid, receiptAllocation, receiptSeries.Uid, receipt, receiptValue, actorUid, instant, operation.Key.Value, branchUid, deviceOrdinal),
                };
                if (statusRow is not null)
                {
                    writes.Add(statusRow);
                }
                // Consignment and device unit rows are stamped with the transaction time in Unix
                // seconds.
                writes.AddRange(plan.ConsignmentRows(instant.Timestamps.OccurredAtUtc.ToUnixTimeSeconds()));
                if (cargo is not null)
                {
                    writes.AddRange(cargo.UnitRows(connection, instant.Timestamps.OccurredAtUtc.ToUnixTimeSeconds()));
                }

                for (int index = 0; index < receiptLines.Count; index++)
                {
                    // Line numbers start at 1, and each line takes the batch the plan assigned at
                    // the same index.
                    writes.Add(GoodsReceiptService.LineRow(receiptLineUids[index], receiptUid, index + 1, receiptLines[index], plan.BatchUids[index]));
                }
                if (cargo is not null)
                {
                    writes.AddRange(cargo.LinkRows(receiptLineUids));
                }


                // The bill's business day comes from the calendar for occurredAt, and the client
                // key stored here is what Replay later searches on.
                writes.Add(PurchaseBillRows.Bill(new(
                    billUid,
                    billAllocation.DocumentNumber,
                    billAllocation.Number,
                    billSeries.Uid,
                    request.SupplierBillNumber ?? string.Empty,
                    request.SupplierUid,
                    request.LocationUid,
                    request.DeliveryReference ?? string.Empty,
                    totals,
                    Money.Zero(currency),
                    request.Note ?? string.Empty,
                    actorUid,
                    occurredAt,
                    dueAt,
                    operation.Key.Value,
                    BillStockSource.QuickPurchase,
                    calendar.DayOf(occurredAt),
                    request.ClientKey), instant, branchUid, deviceOrdinal));
                writes.Add(PurchaseBillRows.Link(linkUid, billUid, receiptUid));
                // The quantity comes from the receipt line in base scaled units; cost, discount,
                // total and pack details come from the request line.
                for (int index = 0; index < request.Lines.Count; index++)
                {
                    PurchaseLine line = request.Lines[index];
                    writes.Add(PurchaseBillRows.Line(
                        billLineUids[index],
                        billUid,
                        index + 1,
                        line.ProductUid,
                        plan.BatchUids[index],
                        receiptLines[index].Quantity.ScaledUnits,
                        line.UnitCost,
                        line.Discount,
                        line.LineTotal,
                        receiptLineUids[index],
                        line.PackUnitCode,
                        line.PackFactor,
                        line.PackQuantity,
                        cargo?.SingleUnitOf(index)));
                }
                // The payable is raised for the full bill total, and any payment made at save is
                // recorded separately against it.
                writes.Add(PurchaseBillRows.Payable(payableUid, request.SupplierUid, billAllocation.DocumentNumber, billUid, totals.Total, actorUid, instant, branchUid, deviceOrdinal));
                writes.AddRange(LedgerRows.For(billJournal, postingUids, NumberedDocumentType.PurchaseBill, billUid, branchUid, deviceOrdinal, instant.Timestamps.OccurredAtUtc, instant.BusinessDay, instant.Timestamps.SystemClockUtc, instant.Timestamps.Monotonic, instant.Timestamps.Confidence));
                if (payment is not null)
                {
                    // Payment rows are built on the same connection, and the payment's document
                    // number comes back through the out parameter for the outcome.
                    writes.AddRange(payment.Rows(connection, instant, actorUid, billUid, out string paymentDocumentNumber));
                    paymentNumber = paymentDocumentNumber;
                }

                // The operation is completed on the same connection after all rows are prepared,
                // so it commits only if the transaction does.
                PurchaseBillRows.Complete(connection, oplog, ids, billUid, operation, instant, deviceOrdinal);
                // The audit receives the same outcome the caller gets after commit, written within
                // the transaction when an in-transaction audit is configured.
                AuditWithin.AppendAll(withinAudit, connection, request.AuditWithin, new PurchaseOutcome(
                    PurchaseVerdict.Applied,
                    billUid,
                    billAllocation.DocumentNumber,
                    totals.Total,
                    totals.Total - paid,
                    duplicateOf,
                    receiptUid,
                    receiptAllocation.DocumentNumber,
                    payment?.PaymentUid ?? Guid.Empty,
                    paymentNumber,
                    false,
                    OverdrawnFrom: payment?.OverdrawnFrom,
                    Devices: cargo?.Intaked()), instant.Timestamps);
                // Returning the rows hands them to AppendAsync to write alongside the movements.
                return writes;
            }, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (OrderRefusal refused)
        {
            // After an order refusal the transaction has unwound, and the operation is abandoned
            // here.
            journal.Abandon(operation, stock.Effective);
            return PurchaseOutcome.Refused(refused.Verdict, currency);
        }
        catch (Exception failure) when (devices.IsRace(failure))
        {
            journal.Abandon(operation, stock.Effective);
            return PurchaseOutcome.Refused(PurchaseVerdict.DevicesNotAvailable, currency);
        }
        catch
        {
            // Any other failure still abandons the operation before rethrowing, so each of the
            // three catches leaves the journal consistent.
            journal.Abandon(operation, stock.Effective);
            throw;
        }

        // Built from values the callback captured, with the same fields as the outcome handed to
        // the audit.
        return new PurchaseOutcome(
            PurchaseVerdict.Applied,
            billUid,
            billNumber,
            totals.Total,
            totals.Total - paid,
            duplicateOf,
            receiptUid,
            receiptNumber,
            payment?.PaymentUid ?? Guid.Empty,
            paymentNumber,
            false,
            OverdrawnFrom: payment?.OverdrawnFrom,
            Devices: cargo?.Intaked());
    }

    /// <summary>
    /// An SQL fragment that needs the bill alias b. It sums payment allocations, counting reversing
    /// payments negatively, then adds the totals of purchase returns. Each part falls back to 0
    /// when nothing matches.
    /// </summary>
    private const string SettledAgainstBill = """
        (COALESCE((
          SELECT sum(CASE WHEN p.reverses_uid IS NULL THEN a.amount_e4 ELSE -a.amount_e4 END)
          FROM supplier_payment_allocation a
          JOIN supplier_payment p ON p.uid = a.payment_uid
          WHERE a.bill_uid = b.uid
        ), 0) + COALESCE((SELECT sum(r.total_e4) FROM purchase_return r WHERE r.bill_uid = b.uid), 0))
        """;

    /// <summary>
    /// Reads through the writer's connection and returns null when no bill carries the key. The key
    /// is bound in the 32-hex-digit form produced by the "N" format.
    /// </summary>
    private PurchaseOutcome? Replay(Guid clientKey) => stock.Writer.Read<PurchaseOutcome?>(connection =>
    {
        // Stays null unless the row callback runs.
        PurchaseOutcome? found = null;
        // The bill nets what is owed against purchase returns as well as against payments.
        SqlitePurchaseOrderReads.Read(connection, FormattableString.Invariant(
            $"""
            SELECT b.uid, b.document_number, b.total_e4, b.supplier_bill_number,
                   COALESCE((SELECT r.uid FROM purchase_bill_receipt k JOIN goods_receipt r ON r.uid = k.receipt_uid
                              WHERE k.bill_uid = b.uid LIMIT 1), x'00000000000000000000000000000000'),
                   COALESCE((SELECT r.document_number FROM purchase_bill_receipt k JOIN goods_receipt r ON r.uid = k.receipt_uid
                              WHERE k.bill_uid = b.uid LIMIT 1), ''),
                   COALESCE((SELECT p.uid FROM supplier_payment_allocation a JOIN supplier_payment p ON p.uid = a.payment_uid
                              WHERE a.bill_uid = b.uid AND p.reverses_uid IS NULL AND COALESCE(p.credit_applied, 0) = 0 ORDER BY p.occurred_at_utc LIMIT 1),
                            x'00000000000000000000000000000000'),
                   COALESCE((SELECT p.document_number FROM supplier_payment_allocation a JOIN supplier_payment p ON p.uid = a.payment_uid
                              WHERE a.bill_uid = b.uid AND p.reverses_uid IS NULL AND COALESCE(p.credit_applied, 0) = 0 ORDER BY p.occurred_at_utc LIMIT 1), ''),
                   b.amount_paid_e4 + {SettledAgainstBill}
            FROM purchase_bill b
            WHERE b.client_key = ?1;
            """),
            statement => raw.sqlite3_bind_text(statement, 1, clientKey.ToString("N")),
            row =>
            {
                // Column 8 adds the amount paid on the bill to SettledAgainstBill. For example, a
                // 45.00 bill with 20.00 allocated and a 5.00 return reports a balance of 20.00.
                Money total = Money.FromScaledUnits(raw.sqlite3_column_int64(row, 2), currency);
                Money paid = Money.FromScaledUnits(raw.sqlite3_column_int64(row, 8), currency);
                // A replayed outcome carries no duplicate bill number, and its payment fields show
                // the earliest non-reversing payment that applied no credit.
                found = new PurchaseOutcome(
                    PurchaseVerdict.Applied,
                    ProcurementRead.Uid(row, 0),
                    ProcurementRead.Text(row, 1),
                    total,
                    total - paid,
                    string.Empty,
                    ProcurementRead.Uid(row, 4),
                    ProcurementRead.Text(row, 5),
                    ProcurementRead.Uid(row, 6),
                    ProcurementRead.Text(row, 7),
                    true);
            });
        return found;
    });

    /// <summary>Unwinds the transaction on a refusal the order imposes beyond the shape of the receipt itself, so nothing of it remains.</summary>
    private sealed class OrderRefusal(PurchaseVerdict verdict) : Exception
    {
        /// <summary>
        /// The purchase verdict to report once the transaction has unwound.
        /// </summary>
        public PurchaseVerdict Verdict { get; } = verdict;
    }

    /// <summary>
    /// A receipt verdict as the purchase's own: the same name where the purchase has one; a
    /// quantity or cost the line cannot carry reads as an invalid line total.
    /// </summary>
    private static PurchaseVerdict Verdict(GoodsReceiptVerdict verdict) =>
        Enum.TryParse(verdict.ToString(), out PurchaseVerdict same) ? same : verdict switch
        {
            GoodsReceiptVerdict.DevicesAreBoughtOnAddDevices => PurchaseVerdict.DevicesNotPermitted,
            _ => PurchaseVerdict.LineTotalInvalid,
        };

    /// <summary>A payment refused at the bill's save, as the purchase's own refusal.</summary>
    private static PurchaseVerdict PaymentVerdict(SupplierPaymentVerdict verdict) => verdict switch
    {
        SupplierPaymentVerdict.NoNumberingSeries => PurchaseVerdict.NoPaymentSeries,
        SupplierPaymentVerdict.ExceedsDrawer => PurchaseVerdict.ExceedsDrawer,
        SupplierPaymentVerdict.DrawerNotPermitted or SupplierPaymentVerdict.NoOpenSession => PurchaseVerdict.DrawerNotPermitted,
        _ => PurchaseVerdict.InsufficientFunds,
    };

    /// <summary>
    /// Line faults name the refused line. NotAvailable names none, and any other fault returns the
    /// findings the device service collected.
    /// </summary>
    private PurchaseOutcome DeviceRefusal(PreparedDevices result) => result.Fault switch
    {
        DeviceFault.LineNeedsDevices => PurchaseOutcome.Refused(PurchaseVerdict.LineIsSerialTracked, currency, refusedLine: result.Line),
        DeviceFault.CountDiffers => PurchaseOutcome.Refused(PurchaseVerdict.DeviceCountDiffers, currency, refusedLine: result.Line),
        DeviceFault.CostNegative => PurchaseOutcome.Refused(PurchaseVerdict.LineTotalInvalid, currency, refusedLine: result.Line),
        DeviceFault.NotAvailable => PurchaseOutcome.Refused(PurchaseVerdict.DevicesNotAvailable, currency),
        _ => PurchaseOutcome.Refused(PurchaseVerdict.DevicesRefused, currency) with { DeviceFindings = result.Findings },
    };

    /// <summary>
    /// Resolves the branch-level series with no register and builds it. The method returns false
    /// when there is no definition or the build fails.
    /// </summary>
    private bool TryResolve(NumberedDocumentType type, out NumberingSeriesDefinition definition, out NumberingSeries resolved)
    {
        // Assigned up front because the out parameter must be set on every path, including when no
        // definition is found.
        resolved = null!;
        definition = NumberingSeriesResolver.Resolve(series, type, branchUid, registerUid: null)!;
        return definition is not null && definition.TryBuild(out resolved, out _);
    }
}
