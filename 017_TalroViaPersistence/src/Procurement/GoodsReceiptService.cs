/*
 * Receives a supplier delivery and voids one, each through a single stock-ledger append whose
 * callback builds the document's rows on the write's connection. ReceiveAsync checks the supplier
 * and every line against its product, returns the stored receipt when its client key was seen
 * before, resolves the numbering series, prepares any serialised units, and has DeliveryStock plan
 * each line's lot and stock-in movement. Inside the write it checks the named order, allocates the
 * document number and adds receipt, lot, unit, line and link rows. After commit it queues the
 * oplog and outbox entries and completes the operation. VoidAsync reverses the stock rows the
 * receipt added and writes off its units, but only after a recheck inside the write. Around each
 * append a journal operation is opened first and abandoned when the append throws.
 */
using SQLitePCL;
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// Receives goods from a supplier: the <c>goods_receipt</c> and its lines, the lots the delivery
/// opens, the serialised units it brings, the stock it adds at its cost, and the order it is
/// received against, all in one write; and voids a receipt whose stock has not moved on and that
/// no bill claims.
/// </summary>
public sealed class GoodsReceiptService : IGoodsReceiptWriter
{
    /// <summary>
    /// Both ReceiveAsync and VoidAsync write through its AppendAsync, and its Effective value is
    /// handed to the journal whenever an operation is opened or abandoned.
    /// </summary>
    private readonly StockLedgerWriter stock;
    /// <summary>
    /// Only its Read is used here, for lookups made before a write starts: the client-key replay
    /// and the void's early facts.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Searched for a GoodsReceipt series of this branch with no register; without one that builds,
    /// a receipt is refused before anything is written.
    /// </summary>
    private readonly INumberingSeriesStore series;
    private readonly ISupplierStore suppliers;
    private readonly IStockedProductQuery products;
    private readonly IBatchStore batches;
    /// <summary>
    /// Read on void to find every stock row the receipt wrote, so each can be reversed at the cost
    /// it came in at.
    /// </summary>
    private readonly IStockLedgerQuery ledger;
    /// <summary>
    /// Passed to ReceiptFacts.Read, which reports the number of any bill that claims a receipt; a
    /// non-empty number blocks the void.
    /// </summary>
    private readonly IGoodsReceiptBillLinks bills;
    private readonly IIdGenerator ids;
    private readonly BusinessDayCalendar calendar;
    /// <summary>
    /// Totals and every refused outcome are stated in this currency.
    /// </summary>
    private readonly Currency currency;
    private readonly Guid branchUid;
    /// <summary>
    /// Stamped on receipt and void rows, the numbering counter store, journal operations and outbox
    /// items.
    /// </summary>
    private readonly int deviceOrdinal;
    /// <summary>
    /// The business-wide lot setting; DeliveryStock also honours a product's own consignment
    /// tracking when this is false.
    /// </summary>
    private readonly bool lotTracking;
    /// <summary>
    /// Opened before each write, completed in the post-commit step through Queue, and abandoned in
    /// every catch.
    /// </summary>
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    /// <summary>
    /// Without a device service, NoPurchasedDevices stands in, and it is only asked to prepare
    /// units when a line carries device entries.
    /// </summary>
    private readonly IPurchasedDevices devices;
    /// <summary>
    /// Invoked on each receipt that carries devices and handed to device preparation; defaults to
    /// an empty string.
    /// </summary>
    private readonly Func<string> country;
    /// <summary>
    /// Invoked on each line check rather than read once, so the current setting is the one applied;
    /// defaults to false.
    /// </summary>
    private readonly Func<bool> requireLotAndExpiry;

    /// <summary>
    /// The last three dependencies are optional; nulls are replaced by the defaults below, while
    /// the reference dependencies before them throw on null.
    /// </summary>
    public GoodsReceiptService(
        StockLedgerWriter stock,
        DatastoreWriter writer,
        INumberingSeriesStore series,
        ISupplierStore suppliers,
        IStockedProductQuery products,
        IBatchStore batches,
        IStockLedgerQuery ledger,
        IGoodsReceiptBillLinks bills,
        IIdGenerator ids,
        BusinessDayCalendar calendar,
        Currency currency,
        Guid branchUid,
        int deviceOrdinal,
        bool lotTracking,
        OperationJournal journal,
        OplogWriter oplog,
        IPurchasedDevices? devices = null,
        Func<string>? country = null,
        Func<bool>? requireLotAndExpiry = null)
    {
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        this.stock = stock;
        this.writer = writer;
        this.series = series;
        this.suppliers = suppliers;
        this.products = products;
        this.batches = batches;
        this.ledger = ledger;
        this.bills = bills;
        this.ids = ids;
        this.calendar = calendar;
        this.currency = currency;
        this.branchUid = branchUid;
        this.deviceOrdinal = deviceOrdinal;
        this.lotTracking = lotTracking;
        this.journal = journal;
        this.oplog = oplog;
        this.devices = devices ?? NoPurchasedDevices.Instance;
        this.country = country ?? (static () => string.Empty);
        this.requireLotAndExpiry = requireLotAndExpiry ?? (static () => false);
    }

    /// <summary>
    /// Refusals are tried cheapest first: supplier, lines, each line against its product, then the
    /// replay lookup, numbering, devices and lot planning, all before any write begins. A negative
    /// overReceiptTolerancePercent is treated as zero by AgainstOrder.
    /// </summary>
    public async Task<GoodsReceiptOutcome> ReceiveAsync(
        Guid actorUid, ReceiveGoods request, long overReceiptTolerancePercent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty supplier uid is refused with its own verdict before the supplier store is
        // asked.
        if (request.SupplierUid == Guid.Empty)
        {
            return GoodsReceiptOutcome.Refused(GoodsReceiptVerdict.SupplierRequired, currency);
        }

        // The pattern fails both for a supplier that is not found and for one found in any status
        // other than Active, so an inactive supplier reads as unknown.
        if (suppliers.Find(request.SupplierUid) is not { Status: SupplierStatus.Active })
        {
            return GoodsReceiptOutcome.Refused(GoodsReceiptVerdict.UnknownSupplier, currency);
        }

        if (request.Lines.Count == 0)
        {
            return GoodsReceiptOutcome.Refused(GoodsReceiptVerdict.NoLines, currency);
        }

        // Kept aligned by index with request.Lines, because DeliveryStock and device preparation
        // look each line's product up at the same position.
        var stocked = new List<StockedProduct>(request.Lines.Count);
        var carriesDevices = false;
        for (var index = 0; index < request.Lines.Count; index++)
        {
            var line = request.Lines[index];
            if (products.Find(line.ProductUid) is not { } product)
            {
                return GoodsReceiptOutcome.Refused(GoodsReceiptVerdict.UnknownProduct, currency, index);
            }

            // The first failing line ends the loop. A missing lot or expiry gets a tracking
            // outcome with a finding saying which of the two is missing; any other verdict carries
            // the line index.
            if (Refusal(line, product, request.DevicesOf(index), requireLotAndExpiry()) is { } refused)
            {
                return refused == GoodsReceiptVerdict.LotOrExpiryRequired
                    ? GoodsReceiptOutcome.RefusedForTracking(currency, [Finding(index, line, product, requireLotAndExpiry())])
                    : GoodsReceiptOutcome.Refused(refused, currency, index);
            }

            // Set once any line has device entries; only then are units prepared.
            carriesDevices |= request.DevicesOf(index) is not null;
            stocked.Add(product);
        }

        // Checked after the line checks, so a repeated request still has to pass them before the
        // stored receipt is returned with Replayed set, in place of a second write.
        if (Replay(request.ClientKey) is { } replayed)
        {
            return replayed;
        }

        // A series that resolves but cannot build its numbering is refused the same as no series
        // at all.
        var definition = NumberingSeriesResolver.Resolve(series, NumberedDocumentType.GoodsReceipt, branchUid, registerUid: null);
        if (definition is null || !definition.TryBuild(out var numbering, out _))
        {
            return GoodsReceiptOutcome.Refused(GoodsReceiptVerdict.NoNumberingSeries, currency);
        }

        // Minted before the write so the device units, new lots, movements and rows can all refer
        // to the receipt.
        var receiptUid = ids.NewId();
        IDeviceCargo? cargo = null;
        if (carriesDevices)
        {
            // Every line is passed, with an empty entry list where it has no devices, so the
            // device inputs stay index-aligned with stocked.
            var prepared = devices.Prepare(
                [.. request.Lines.Select((line, index) => new DeviceLineInput(
                    line.ProductUid, line.Quantity, line.LineTotal, request.DevicesOf(index) ?? []))],
                stocked, request.LocationUid, request.SupplierUid, receiptUid, country());
            // A device fault refuses the receipt with the offending line and the device findings
            // attached.
            if (prepared.Fault != DeviceFault.None)
            {
                return GoodsReceiptOutcome.Refused(GoodsReceiptVerdict.DevicesRefused, currency, prepared.Line)
                    with { DeviceFindings = prepared.Findings };
            }

            cargo = prepared.Cargo;
        }

        // Each line's lot and its stock-in movement.
        var plan = new DeliveryStock(batches, ids).PlanReceipt(
            request.Lines, stocked, request.SupplierUid, request.LocationUid, receiptUid, lotTracking, out var lotRefused);
        // A null plan means a line named a lot the product already holds under another expiry;
        // lotRefused gives that line's index.
        if (plan is null)
        {
            return GoodsReceiptOutcome.Refused(GoodsReceiptVerdict.LotExpiryDiffers, currency, lotRefused);
        }

        // When the prepared cargo holds units, it derives the movements from the plan; otherwise
        // the plan's own stock-in movements are used.
        var movements = cargo is { IsEmpty: false }
            ? cargo.Movements(plan, receiptUid, request.LocationUid, stocked)
            : plan.MovementsFor(receiptUid);
        // Line uids are made up front so the cargo's link rows and the line rows carry the same
        // ids.
        var lineUids = request.Lines.Select(_ => ids.NewId()).ToList();
        // Sums line totals from zero in the service currency; lines of 12.50 and 7.50 give 20.00.
        var total = request.Lines.Aggregate(Money.Zero(currency), (sum, line) => sum + line.LineTotal);

        // Opened before the append; from here on each exit either completes it after commit or
        // abandons it in a catch.
        var operation = journal.Open(deviceOrdinal, OplogEntityKind.GoodsReceipt, stock.Effective);
        // These two are set by the row callback and read after the append returns to build the
        // applied outcome.
        var documentNumber = string.Empty;
        PurchaseOrderStatus? orderStatus = null;
        try
        {
            // AppendAsync takes the movements plus a callback that returns extra rows on the
            // write's connection; a ReceiptRefusal thrown from that callback means nothing built
            // here lands.
            await stock.AppendAsync(
                new StockMovementContext(actorUid, null),
                movements,
                (connection, instant) =>
                {
                    var rows = new List<FinalisationRow>();
                    // The order is read inside the write so its status and received figures are
                    // current when checked.
                    if (request.OrderUid is { } orderUid)
                    {
                        // A missing order throws rather than returns, so the catch below abandons
                        // the operation and reports UnknownOrder.
                        var order = OrderSnapshot.Read(connection, orderUid)
                            ?? throw new ReceiptRefusal(GoodsReceiptVerdict.UnknownOrder, null);
                        if (AgainstOrder(order, request, overReceiptTolerancePercent) is { } refused)
                        {
                            throw refused;
                        }

                        // The computed status is always reported back, but a row is only written
                        // when it differs from the order's current status.
                        var next = StatusAfter(order, request.Lines);
                        orderStatus = next;
                        if (next != order.Status)
                        {
                            rows.Add(OrderStatusRow(orderUid, next));
                        }
                    }

                    // The number is allocated after the order checks, so a receipt refused against
                    // its order never draws a number.
                    var allocation = new NumberingAllocator(new SqliteNumberingCounterStore(connection, deviceOrdinal))
                        .Allocate(numbering, instant.OccurredAtUtc, calendar);
                    documentNumber = allocation.DocumentNumber;
                    rows.Add(ReceiptRow(receiptUid, allocation, definition.Uid, request, total, actorUid, instant, operation.Key.Value, branchUid, deviceOrdinal));
                    // Rows for the lots the plan opened, stamped with the write's time in seconds.
                    rows.AddRange(plan.ConsignmentRows(instant.OccurredAtUtc.ToUnixTimeSeconds()));

                    if (cargo is not null)
                    {
                        // Unit rows come before the line rows and the link rows after them.
                        rows.AddRange(cargo.UnitRows(connection, instant.OccurredAtUtc.ToUnixTimeSeconds()));
                    }

                    for (var index = 0; index < request.Lines.Count; index++)
                    {
                        // Lines are numbered from 1 in request order, each with its planned lot
                        // uid or null.
                        rows.Add(LineRow(lineUids[index], receiptUid, index + 1, request.Lines[index], plan.BatchUids[index]));
                    }

                    if (cargo is not null)
                    {
                        // Links each unit to its receipt line through the uids made before the
                        // write.
                        rows.AddRange(cargo.LinkRows(lineUids));
                    }

                    return rows;
                },
                postCommit: (connection, instant, _) =>
                {
                    // Runs after commit: appends the oplog entry, enqueues the upstream item and
                    // completes the operation with the receipt uid.
                    Queue(connection, operation, receiptUid, OplogEntityKind.GoodsReceipt, instant.OccurredAtUtc);
                    return [];
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (ReceiptRefusal refusal)
        {
            // A refusal raised inside the write is reported as an outcome with its verdict and
            // line, not thrown.
            journal.Abandon(operation, stock.Effective);
            return GoodsReceiptOutcome.Refused(refusal.Verdict, currency, refusal.Line);
        }
        catch (Exception failure) when (devices.IsRace(failure))
        {
            journal.Abandon(operation, stock.Effective);
            return GoodsReceiptOutcome.Refused(GoodsReceiptVerdict.DevicesNotAvailable, currency);
        }
        catch
        {
            // Any other failure abandons the operation and is rethrown unchanged.
            journal.Abandon(operation, stock.Effective);
            throw;
        }

        // The order status is null when no order was named; the cargo's intake is null when no
        // units were prepared.
        return new GoodsReceiptOutcome(
            GoodsReceiptVerdict.Applied, receiptUid, documentNumber, total, orderStatus, null, false, null,
            cargo?.Intaked(), null);
    }

    /// <summary>
    /// Facts are read once before the write for early refusals and again inside it, and a refusal
    /// from that second read is mapped back to a void verdict.
    /// </summary>
    public async Task<GoodsReceiptVoidOutcome> VoidAsync(
        Guid actorUid, VoidGoodsReceipt request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A reason of only whitespace counts as no reason.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return GoodsReceiptVoidOutcome.Refused(GoodsReceiptVoidVerdict.ReasonRequired, currency);
        }

        // Read outside the write for the early refusals; its Total is also the amount the applied
        // outcome reports.
        var facts = writer.Read(connection => ReceiptFacts.Read(connection, request.ReceiptUid, bills, currency));
        if (facts is null)
        {
            return GoodsReceiptVoidOutcome.Refused(GoodsReceiptVoidVerdict.UnknownReceipt, currency);
        }

        if (facts.IsVoided)
        {
            return GoodsReceiptVoidOutcome.Refused(GoodsReceiptVoidVerdict.AlreadyVoided, currency);
        }

        // A non-empty bill number means a bill claims the receipt; the number goes back to the
        // caller.
        if (facts.BillNumber.Length > 0)
        {
            return GoodsReceiptVoidOutcome.Refused(GoodsReceiptVoidVerdict.BilledReceipt, currency, facts.BillNumber);
        }

        // Every stock row the receipt added goes back out at the value it came in at.
        var entries = ledger.Read(new StockLedgerQuery(SourceUid: request.ReceiptUid, Reason: MovementReason.PurchaseReceipt));
        // Minted before the write so the void row and its oplog entry share it.
        var voidUid = ids.NewId();
        // Zero rows are skipped and each other row is reversed: a +5 row with cost effect 25.00
        // becomes a decrease of 5 with effect -25.00, and a negative delta becomes an increase of
        // its size. CorrectsUid ties each reversal to the row it undoes, keeping its lot, unit and
        // applied unit cost.
        List<StockMovementRequest> movements = [.. entries.Where(entry => !entry.QuantityDelta.IsZero).Select(entry =>
            new StockMovementRequest(
                entry.ProductUid, entry.LocationUid,
                entry.QuantityDelta.IsNegative ? -entry.QuantityDelta : entry.QuantityDelta,
                entry.QuantityDelta.IsNegative ? MovementDirection.Increase : MovementDirection.Decrease,
                MovementReason.PurchaseReturn, StockSourceType.PurchaseReceipt, request.ReceiptUid,
                UnitCost: entry.UnitCostApplied, CorrectsUid: entry.Uid, BatchUid: entry.BatchUid,
                SerialUid: entry.SerialUid, ExactCostEffect: -entry.CostEffect))];

        // Opened under the void's own entity kind.
        var operation = journal.Open(deviceOrdinal, OplogEntityKind.GoodsReceiptVoid, stock.Effective);
        try
        {
            await stock.AppendAsync(
                new StockMovementContext(actorUid, null),
                movements,
                (connection, instant) =>
                {
                    // Inside the write: the receipt is still unvoided, unbilled and its stock
                    // still where it was put.
                    var now = ReceiptFacts.Read(connection, request.ReceiptUid, bills, currency);
                    // Only VoidVerdict is read by the void's catch, so each refusal here names the
                    // void verdict that applies.
                    if (now is null || now.IsVoided)
                    {
                        throw new ReceiptRefusal(GoodsReceiptVerdict.UnknownOrder, null, GoodsReceiptVoidVerdict.AlreadyVoided);
                    }

                    if (now.BillNumber.Length > 0)
                    {
                        throw new ReceiptRefusal(GoodsReceiptVerdict.UnknownOrder, null, GoodsReceiptVoidVerdict.BilledReceipt);
                    }

                    // Checked against current holdings inside the write, so stock moved since the
                    // early read still blocks the void.
                    if (StockHasMoved(connection, request.ReceiptUid))
                    {
                        throw new ReceiptRefusal(GoodsReceiptVerdict.UnknownOrder, null, GoodsReceiptVoidVerdict.StockAlreadyMoved);
                    }

                    // The void row goes first, then a write-off row for each unit the receipt
                    // brought in.
                    List<FinalisationRow> rows = [VoidRow(voidUid, now, reason, actorUid, instant, operation.Key.Value)];
                    rows.AddRange(UnitsLeaveRows(connection, request.ReceiptUid));
                    // Only an order in PartReceived or Received has its status recomputed; an
                    // order in any other status keeps it.
                    if (now.OrderUid is { } orderUid && OrderSnapshot.Read(connection, orderUid) is { } order
                        && order.Status is PurchaseOrderStatus.PartReceived or PurchaseOrderStatus.Received)
                    {
                        // The order's received figures already leave this receipt out once it is
                        // voided; its status follows what is still received.
                        var stillReceived = order.Lines.Sum(line => line.ReceivedE6) - ReceivedOnOrder(connection, request.ReceiptUid);
                        // If the order's lines show 10 received and this receipt put 4 on order
                        // lines, 6 remain and the order stays PartReceived; if it put all 10, none
                        // remain and the order goes back to Sent.
                        rows.Add(OrderStatusRow(orderUid, stillReceived > 0 ? PurchaseOrderStatus.PartReceived : PurchaseOrderStatus.Sent));
                    }

                    return rows;
                },
                postCommit: (connection, instant, _) =>
                {
                    Queue(connection, operation, voidUid, OplogEntityKind.GoodsReceiptVoid, instant.OccurredAtUtc);
                    return [];
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (ReceiptRefusal refusal)
        {
            journal.Abandon(operation, stock.Effective);
            // A refusal without a void verdict is reported as UnknownReceipt.
            return GoodsReceiptVoidOutcome.Refused(refusal.VoidVerdict ?? GoodsReceiptVoidVerdict.UnknownReceipt, currency);
        }
        catch
        {
            journal.Abandon(operation, stock.Effective);
            throw;
        }

        // The total is the one read before the write.
        return new GoodsReceiptVoidOutcome(GoodsReceiptVoidVerdict.Applied, voidUid, facts.Total, string.Empty);
    }

    /// <summary>
    /// Whether any stock a receipt added has left the place it was put: a lot holding less than the
    /// receipt brought into it, a position holding less, or a received unit no longer in stock.
    /// </summary>
    internal static bool StockHasMoved(DatastoreConnection connection, Guid receiptUid) =>
        CatalogRead.Count(connection,
            """
            SELECT count(*) FROM stock_ledger l
             WHERE l.source_uid = ?1 AND l.reason = ?2 AND l.qty_delta_e6 > 0
               AND (   (l.serial_uid IS NOT NULL AND NOT EXISTS (
                          SELECT 1 FROM serial s WHERE s.uid = l.serial_uid AND s.state = ?3 AND s.location_uid = l.location_uid))
                    OR (l.batch_uid IS NOT NULL AND coalesce((
                          SELECT b.qty_e6 FROM batch_position b WHERE b.batch_uid = l.batch_uid AND b.location_uid = l.location_uid), 0)
                          < l.qty_delta_e6)
                    OR coalesce((
                          SELECT p.total_qty_e6 FROM stock_position p WHERE p.product_uid = l.product_uid AND p.location_uid = l.location_uid), 0)
                          < l.qty_delta_e6);
            """,
            statement =>
            {
                // ?1 is the receipt and ?2 keeps the query to its stock-in rows. ?3 is the
                // in-stock serial state. A row received 5 into a lot that now holds 3 there counts
                // as moved, and a missing position reads as 0.
                SecurityRowStamp.BindUid(statement, 1, receiptUid);
                raw.sqlite3_bind_int(statement, 2, (int)MovementReason.PurchaseReceipt);
                raw.sqlite3_bind_int(statement, 3, (int)SerialState.InStock);
            }) > 0;

    /// <summary>
    /// Whether any stock among <paramref name="received"/> has left where it was put, judged per document
    /// that received it.
    /// </summary>
    internal static bool StockHasMoved(DatastoreConnection connection, IReadOnlyList<StockLedgerEntry> received) =>
        received.Select(entry => entry.SourceUid).Distinct().Any(source => StockHasMoved(connection, source));

    // A line's refusal on its own facts, before anything is read or written.
    internal static GoodsReceiptVerdict? Refusal(GoodsReceiptLine line, StockedProduct product, IReadOnlyList<DeviceUnitEntry>? units, bool requireLotAndExpiry)
    {
        // Only stocked products can be received.
        if (product.Type != ProductType.Stocked)
        {
            return GoodsReceiptVerdict.LineIsNotStocked;
        }

        // The quantity must be given and above zero; zero and negative are refused alike.
        if (!line.Quantity.IsSpecified || line.Quantity.ScaledUnits <= 0)
        {
            return GoodsReceiptVerdict.QuantityNotPositive;
        }

        // A zero unit cost is accepted; only a negative one is refused.
        if (line.UnitCost.ScaledUnits < 0)
        {
            return GoodsReceiptVerdict.CostNegative;
        }

        // Only a total written on the line is checked; a derived total is not.
        if (line.LineTotalAsWritten is { } written && written.ScaledUnits < 0)
        {
            return GoodsReceiptVerdict.LineTotalInvalid;
        }

        // A pack factor below 1 cannot scale a pack quantity to base units.
        if (line.PackFactor < 1)
        {
            return GoodsReceiptVerdict.PackInvalid;
        }

        if (product.SerialTracked)
        {
            if (units is null)
            {
                return GoodsReceiptVerdict.LineIsSerialTracked;
            }

            // Each unit is one base unit of 1_000_000 scaled units, so 3 units need a base
            // quantity of 3,000,000; a quantity of 2.5 is refused.
            if (units.Count * 1_000_000L != line.Quantity.ToBase().ScaledUnits)
            {
                return GoodsReceiptVerdict.DeviceCountDiffers;
            }
        }
        else if (units is not null)
        {
            // Device entries are refused on a product that is not serial-tracked.
            return GoodsReceiptVerdict.DevicesNotPermitted;
        }

        // A batch-tracked product never holds stock in no batch (a batch of it needs a number, and its
        // sale names one), so its line needs a number whatever the owner's setting says. The setting
        // asks an expiry-tracked line for its date; an expiry-only lot has no number to give.
        if ((product.ExpiryTracked && requireLotAndExpiry && line.ExpiresOn is null)
            || (product.BatchTracked && string.IsNullOrWhiteSpace(line.BatchNo)))
        {
            return GoodsReceiptVerdict.LotOrExpiryRequired;
        }

        // Null means the line passes every check here.
        return null;
    }

    // The finding that names what a line refused over its lot or expiry lacks.
    internal static LotExpiryFinding Finding(int index, GoodsReceiptLine line, StockedProduct product, bool requireLotAndExpiry)
        => new(index, product.BatchTracked && string.IsNullOrWhiteSpace(line.BatchNo),
            requireLotAndExpiry && product.ExpiryTracked && line.ExpiresOn is null);

    // Whether the receipt fits the order it names: same supplier, still open, its lines on the
    // order, and no line received beyond the tolerance.
    internal static ReceiptRefusal? AgainstOrder(OrderSnapshot order, ReceiveGoods request, long tolerancePercent)
    {
        // The receipt's supplier must be the order's.
        if (order.SupplierUid != request.SupplierUid)
        {
            return new ReceiptRefusal(GoodsReceiptVerdict.OrderSupplierMismatch, null);
        }

        // Only an order in Sent or PartReceived can take a receipt.
        if (order.Status is not (PurchaseOrderStatus.Sent or PurchaseOrderStatus.PartReceived))
        {
            return new ReceiptRefusal(GoodsReceiptVerdict.OrderNotOpen, null);
        }

        // Quantities are summed per order line across the request, so two receipt lines against
        // one order line are checked together.
        var receiving = new Dictionary<Guid, long>();
        for (var index = 0; index < request.Lines.Count; index++)
        {
            // A line with no order line is received without being checked against the order.
            if (request.Lines[index].OrderLineUid is not { } lineUid)
            {
                continue;
            }

            // FirstOrDefault yields a default line when none matches, and its uid then fails the
            // comparison; a match on a different product is refused the same way.
            var ordered = order.Lines.FirstOrDefault(line => line.LineUid == lineUid);
            if (ordered.LineUid != lineUid || ordered.ProductUid != request.Lines[index].ProductUid)
            {
                return new ReceiptRefusal(GoodsReceiptVerdict.UnknownOrderLine, index);
            }

            receiving[lineUid] = receiving.GetValueOrDefault(lineUid) + request.Lines[index].Quantity.ToBase().ScaledUnits;
            // Ordered 10 (10,000,000 scaled) at 5 percent allows 10,500,000. Int128 keeps the
            // product from overflowing, and a negative tolerance counts as zero.
            var allowed = (long)((Int128)ordered.OrderedE6 * (100 + Math.Max(0, tolerancePercent)) / 100);
            // With 8 already received and 3 arriving, 11 exceeds the 10.5 allowed and the line is
            // refused.
            if (ordered.ReceivedE6 + receiving[lineUid] > allowed)
            {
                return new ReceiptRefusal(GoodsReceiptVerdict.OverReceiptBeyondTolerance, index);
            }
        }

        return null;
    }

    // Received in full once every order line has what it ordered; otherwise part received.
    internal static PurchaseOrderStatus StatusAfter(OrderSnapshot order, IReadOnlyList<GoodsReceiptLine> lines)
    {
        // Full only when every order line reaches its ordered quantity with this receipt; an order
        // of 10 and 5 with 10 and 4 received stays PartReceived.
        var full = order.Lines.All(ordered =>
            ordered.ReceivedE6 + lines.Where(line => line.OrderLineUid == ordered.LineUid)
                .Sum(line => line.Quantity.ToBase().ScaledUnits) >= ordered.OrderedE6);
        return full ? PurchaseOrderStatus.Received : PurchaseOrderStatus.PartReceived;
    }

    /// <summary>
    /// Sums base quantities of the receipt's lines that name an order line, or 0 when it has none.
    /// </summary>
    private static long ReceivedOnOrder(DatastoreConnection connection, Guid receiptUid) =>
        CatalogRead.One(connection,
            "SELECT coalesce(sum(quantity_e6), 0) FROM goods_receipt_line WHERE receipt_uid = ?1 AND order_line_uid IS NOT NULL;",
            statement => SecurityRowStamp.BindUid(statement, 1, receiptUid),
            statement => raw.sqlite3_column_int64(statement, 0));

    /// <summary>
    /// Binds the order uid as ?1 and the status as its integer value as ?2.
    /// </summary>
    internal static FinalisationRow OrderStatusRow(Guid orderUid, PurchaseOrderStatus status) =>
        new("UPDATE purchase_order SET status = ?2 WHERE uid = ?1;", statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, orderUid);
            raw.sqlite3_bind_int(statement, 2, (int)status);
        });

    // The received units leave with the void: written off where they were put.
    private static IEnumerable<FinalisationRow> UnitsLeaveRows(DatastoreConnection connection, Guid receiptUid) =>
        CatalogRead.Many(connection,
            "SELECT serial_uid FROM stock_ledger WHERE source_uid = ?1 AND reason = ?2 AND serial_uid IS NOT NULL AND qty_delta_e6 > 0;",
            statement =>
            {
                // ?1 is the receipt and ?2 limits the rows to its stock-in movements.
                SecurityRowStamp.BindUid(statement, 1, receiptUid);
                raw.sqlite3_bind_int(statement, 2, (int)MovementReason.PurchaseReceipt);
            },
            statement => ProcurementRead.Uid(statement, 0))
        .Select(unit => SqliteSerialStore.StateRow(unit, SerialState.WrittenOff, null));

    /// <summary>
    /// Finds a receipt already written under the same client key, matching the "N" text format
    /// ReceiptRow stores.
    /// </summary>
    private GoodsReceiptOutcome? Replay(Guid clientKey)
    {
        // An empty key never replays, matching the null that ReceiptRow stores for it.
        if (clientKey == Guid.Empty)
        {
            return null;
        }

        return writer.Read(connection => CatalogRead.One(connection,
            "SELECT uid, coalesce(document_number, ''), coalesce(total_e4, 0) FROM goods_receipt WHERE client_key = ?1 LIMIT 1;",
            statement => raw.sqlite3_bind_text(statement, 1, clientKey.ToString("N")),
            statement => (GoodsReceiptOutcome?)new GoodsReceiptOutcome(
                GoodsReceiptVerdict.Applied,
                ProcurementRead.Uid(statement, 0),
                ProcurementRead.Text(statement, 1),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency),
                Replayed: true)));
    }

    // The receipt's oplog entry and upstream item, on the write's connection, and its operation
    // marked complete with the document.
    private void Queue(DatastoreConnection connection, OpenOperation operation, Guid documentUid, OplogEntityKind kind, DateTimeOffset occurredAt)
    {
        // Runs on the committed write's connection; the appended entry's coordinate goes into the
        // upstream item.
        var appended = oplog.Append(connection, kind, documentUid, operation.Key, occurredAt);
        // The outbox time is in microseconds, from milliseconds times 1000.
        new OutboxRepository(connection).Enqueue(
            ids.NewId(), OutboxKind.LanUpstream,
            LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, kind, documentUid)),
            deviceOrdinal, occurredAt.ToUnixTimeMilliseconds() * 1000);
        // Completing the operation with the document uid marks it resolved, so the journal does
        // not abandon it.
        new SqliteOperationStore(connection).RecordResolution(operation.Complete(documentUid, occurredAt));
    }

    /// <summary>
    /// no_bill_expected is always written as 0.
    /// </summary>
    internal static FinalisationRow ReceiptRow(
        Guid receiptUid, NumberAllocation allocation, Guid seriesUid, ReceiveGoods request, Money total, Guid actorUid,
        StockMovementInstant instant, Guid operationUid, Guid branchUid, int deviceOrdinal) =>
        new(
            """
            INSERT INTO goods_receipt (
              uid, document_number, series_uid, business_number, client_key, supplier_uid, order_uid, branch_uid,
              location_uid, delivery_reference, note, total_e4, no_bill_expected, user_uid, occurred_at_utc,
              business_day, received_at_utc, sys_clock_utc, time_confidence, device_ordinal, operation_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, 0, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, receiptUid);
                raw.sqlite3_bind_text(statement, 2, allocation.DocumentNumber);
                SecurityRowStamp.BindUid(statement, 3, seriesUid);
                raw.sqlite3_bind_int64(statement, 4, allocation.Number);
                // An empty client key is stored as null, so it never takes part in a replay match.
                if (request.ClientKey == Guid.Empty)
                {
                    raw.sqlite3_bind_null(statement, 5);
                }
                else
                {
                    raw.sqlite3_bind_text(statement, 5, request.ClientKey.ToString("N"));
                }

                SecurityRowStamp.BindUid(statement, 6, request.SupplierUid);
                CatalogRead.BindNullableUid(statement, 7, request.OrderUid);
                SecurityRowStamp.BindUid(statement, 8, branchUid);
                SecurityRowStamp.BindUid(statement, 9, request.LocationUid);
                raw.sqlite3_bind_text(statement, 10, request.DeliveryReference ?? string.Empty);
                raw.sqlite3_bind_text(statement, 11, request.Note ?? string.Empty);
                raw.sqlite3_bind_int64(statement, 12, total.ScaledUnits);
                SecurityRowStamp.BindUid(statement, 13, actorUid);
                // The receipt's own times are kept in seconds, as its reads take them.
                raw.sqlite3_bind_int64(statement, 14, instant.OccurredAtUtc.ToUnixTimeSeconds());
                raw.sqlite3_bind_int(statement, 15, instant.BusinessDay.DayNumber);
                // Received time falls back to the write's time when the request gives none.
                raw.sqlite3_bind_int64(statement, 16, (request.ReceivedAtUtc ?? instant.OccurredAtUtc).ToUnixTimeSeconds());
                // The system clock is kept in microseconds, unlike the receipt's own times.
                raw.sqlite3_bind_int64(statement, 17, SecurityRowStamp.ToMicroseconds(instant.Timestamps.SystemClockUtc));
                raw.sqlite3_bind_int(statement, 18, (int)instant.Timestamps.Confidence);
                raw.sqlite3_bind_int(statement, 19, deviceOrdinal);
                SecurityRowStamp.BindUid(statement, 20, operationUid);
            });

    /// <summary>
    /// Quantity is stored in base units; the pack's unit code, factor and quantity fill columns 12
    /// to 14.
    /// </summary>
    internal static FinalisationRow LineRow(Guid lineUid, Guid receiptUid, int lineNo, GoodsReceiptLine line, Guid? batchUid) =>
        new(
            """
            INSERT INTO goods_receipt_line (
              uid, receipt_uid, line_no, product_uid, order_line_uid, batch_uid, quantity_e6, unit_cost_e4,
              line_total_e4, expires_on, batch_no, unit_code, unit_factor, unit_quantity_e6)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, lineUid);
                SecurityRowStamp.BindUid(statement, 2, receiptUid);
                raw.sqlite3_bind_int(statement, 3, lineNo);
                SecurityRowStamp.BindUid(statement, 4, line.ProductUid);
                CatalogRead.BindNullableUid(statement, 5, line.OrderLineUid);
                CatalogRead.BindNullableUid(statement, 6, batchUid);
                raw.sqlite3_bind_int64(statement, 7, line.Quantity.ToBase().ScaledUnits);
                raw.sqlite3_bind_int64(statement, 8, line.UnitCost.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 9, line.LineTotal.ScaledUnits);
                // Expiry is stored as a day number, or null when the line gives none.
                if (line.ExpiresOn is { } expires)
                {
                    raw.sqlite3_bind_int(statement, 10, expires.DayNumber);
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 10);
                }

                raw.sqlite3_bind_text(statement, 11, line.BatchNo ?? string.Empty);
                PackedLineColumns.Bind(statement, 12, line.PackUnitCode ?? string.Empty, line.PackFactor, line.PackQuantity);
            });

    /// <summary>
    /// Copies the receipt's number, supplier and total, so the void row records what it voided.
    /// </summary>
    private FinalisationRow VoidRow(
        Guid voidUid, ReceiptFacts receipt, string reason, Guid actorUid, StockMovementInstant instant, Guid operationUid) =>
        new(
            """
            INSERT INTO goods_receipt_void (
              uid, receipt_uid, receipt_number, supplier_uid, branch_uid, reason, total_e4, user_uid,
              occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal, operation_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, voidUid);
                SecurityRowStamp.BindUid(statement, 2, receipt.ReceiptUid);
                raw.sqlite3_bind_text(statement, 3, receipt.DocumentNumber);
                SecurityRowStamp.BindUid(statement, 4, receipt.SupplierUid);
                SecurityRowStamp.BindUid(statement, 5, branchUid);
                raw.sqlite3_bind_text(statement, 6, reason);
                raw.sqlite3_bind_int64(statement, 7, receipt.Total.ScaledUnits);
                SecurityRowStamp.BindUid(statement, 8, actorUid);
                raw.sqlite3_bind_int64(statement, 9, instant.OccurredAtUtc.ToUnixTimeSeconds());
                raw.sqlite3_bind_int(statement, 10, instant.BusinessDay.DayNumber);
                raw.sqlite3_bind_int64(statement, 11, SecurityRowStamp.ToMicroseconds(instant.Timestamps.SystemClockUtc));
                raw.sqlite3_bind_int(statement, 12, (int)instant.Timestamps.Confidence);
                raw.sqlite3_bind_int(statement, 13, deviceOrdinal);
                SecurityRowStamp.BindUid(statement, 14, operationUid);
            });

    /// <summary>A receipt or void refused inside its write; nothing it built lands.</summary>
    internal sealed class ReceiptRefusal(
        GoodsReceiptVerdict verdict, int? line, GoodsReceiptVoidVerdict? voidVerdict = null) : Exception
    {
        /// <summary>
        /// ReceiveAsync reports this verdict; VoidAsync passes UnknownOrder here and reads only
        /// VoidVerdict.
        /// </summary>
        public GoodsReceiptVerdict Verdict { get; } = verdict;
        /// <summary>
        /// The index of the refused line, or null when the refusal is about the whole receipt.
        /// </summary>
        public int? Line { get; } = line;
        /// <summary>
        /// Set only by refusals raised during a void.
        /// </summary>
        public GoodsReceiptVoidVerdict? VoidVerdict { get; } = voidVerdict;
    }
}
