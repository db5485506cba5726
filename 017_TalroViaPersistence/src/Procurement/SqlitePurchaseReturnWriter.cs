/*
 * Records a purchase return against a keyed bill. ReturnAsync refuses a blank reason or an empty
 * set of lines. It then reads the returnable bill, plans the lines and stock movements, and
 * resolves a numbering series, all before writing. StockLedgerWriter.AppendAsync then runs two
 * callbacks. The first re-reads the bill, re-checks the plan, allocates the number, and builds the
 * return, line, supplier-account and serial-state rows. The second builds the ledger legs from the
 * stock entries and records the oplog, outbox and operation resolution. A refusal raised inside is
 * thrown as ReturnRefusal, and the journal operation is abandoned before the refused outcome is
 * returned.
 */
using SQLitePCL;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// Sends goods of a keyed bill back to the supplier: the numbered <c>purchase_return</c> with its lines, the
/// stock taken out at the bill's cost, any units marked returned, the supplier's account relieved and the
/// ledger legs, all in one transaction. What a line may return is read again inside that transaction, so two
/// returns cannot both take the same goods.
/// </summary>
public sealed class SqlitePurchaseReturnWriter : IPurchaseReturnWriter, IWritesAuditWithinTransaction
{
    private readonly DatastoreWriter writer;
    private readonly StockLedgerWriter stock;
    private readonly IIdGenerator ids;
    private readonly INumberingSeriesStore series;
    private readonly int deviceOrdinal;
    private readonly Currency currency;
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    /// <summary>
    /// Optional. AuditsWithinTransaction is true only when one was given.
    /// </summary>
    private readonly InTransactionAudit? withinAudit;

    public SqlitePurchaseReturnWriter(
        DatastoreWriter writer, StockLedgerWriter stock, IIdGenerator ids, IClock clock, Func<TimeConfidence> confidence,
        int deviceOrdinal, Currency currency, OperationJournal journal, OplogWriter oplog, InTransactionAudit? withinAudit = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        this.writer = writer;
        this.stock = stock;
        this.ids = ids;
        this.deviceOrdinal = deviceOrdinal;
        this.currency = currency;
        this.journal = journal;
        this.oplog = oplog;
        this.withinAudit = withinAudit;
        // This series store is used only to resolve the series definition before the write. Number
        // counters are drawn later through a counter store on the write's own connection.
        series = new SqliteNumberingSeriesStore(writer, clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public bool AuditsWithinTransaction => withinAudit is not null;

    /// <inheritdoc />
    public async Task<PurchaseReturnOutcome> ReturnAsync(
        Guid actorUid, RecordPurchaseReturn request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The reason is trimmed, so a whitespace-only reason is refused like a missing one.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return PurchaseReturnOutcome.Refused(PurchaseReturnVerdict.ReasonRequired, currency);
        }

        // A null or empty line list is refused before anything is read.
        if (request.Lines is not { Count: > 0 } asked)
        {
            return PurchaseReturnOutcome.Refused(PurchaseReturnVerdict.NoLines, currency);
        }

        // The products are looked up first: the bill's reads, the second inside the write, ask no other store.
        var known = SqlitePurchaseReturnStore.ProductsOf(writer, request.BillUid, stock.Products);
        // The bill and its branch are read together in one read. A bill with no branch gives
        // Guid.Empty, which is then used both to resolve the series and in every row written.
        var (bill, branchUid) = writer.Read(connection => (
            SqlitePurchaseReturnStore.On(connection, request.BillUid, known, currency),
            CatalogRead.One(connection, "SELECT branch_uid FROM purchase_bill WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, request.BillUid),
                statement => CatalogRead.NullableUid(statement, 0)) ?? Guid.Empty));
        if (bill is not { } returnable)
        {
            return PurchaseReturnOutcome.Refused(PurchaseReturnVerdict.UnknownBill, currency);
        }

        // The uid is drawn before planning because each planned movement carries it as its source.
        var returnUid = ids.NewId();
        // When Plan returns null, Refusal is run again on the same input to report which rule
        // failed.
        if (Plan(returnable, asked, returnUid) is not { } plan)
        {
            return PurchaseReturnOutcome.Refused(Refusal(returnable, asked), currency);
        }

        // The series is resolved by branch with no register. A missing or unbuildable series
        // refuses the return before the write starts.
        var definition = NumberingSeriesResolver.Resolve(series, NumberedDocumentType.PurchaseReturn, branchUid, registerUid: null);
        if (definition is null || !definition.TryBuild(out var numbering, out _))
        {
            return PurchaseReturnOutcome.Refused(PurchaseReturnVerdict.NoNumberingSeries, currency);
        }

        // The total is the sum of the credits the caller asked for, not of the bill's cost. For
        // example, lines crediting 10.00 and 5.00 give 15.00.
        var total = plan.Lines.Aggregate(Money.Zero(currency), (sum, line) => sum + line.Credit);
        // One uid is drawn per planned line, in order. They are paired by index with plan.Lines
        // when the line rows are built.
        var lineUids = plan.Lines.Select(_ => ids.NewId()).ToList();
        var entryUid = ids.NewId();
        // The journal operation is opened before the write. It is abandoned on any failure and
        // completed in the second callback.
        var operation = journal.Open(deviceOrdinal, OplogEntityKind.PurchaseReturn, stock.Effective);
        var outcome = default(PurchaseReturnOutcome);
        try
        {
            await stock.AppendAsync(
                new StockMovementContext(actorUid, null),
                plan.Movements,
                (connection, instant) =>
                {
                    // Inside the write: what each line may return is read again, so goods another
                    // return took since the first read are refused here.
                    if (SqlitePurchaseReturnStore.On(connection, request.BillUid, known, currency) is not { } now)
                    {
                        throw new ReturnRefusal(PurchaseReturnVerdict.UnknownBill);
                    }

                    // The fresh read only decides whether the return may go ahead. The rows and
                    // movements still come from the first plan, so a refusal here discards them
                    // rather than replanning.
                    if (Plan(now, asked, returnUid) is null)
                    {
                        throw new ReturnRefusal(PurchaseReturnVerdict.BillChanged);
                    }

                    // What the bill was owed before this return, or zero when nothing is
                    // outstanding. The outcome flags a credit larger than this.
                    var owedBefore = SqlitePurchaseBillStore.OutstandingOn(connection, request.BillUid, currency) ?? Money.Zero(currency);
                    // The number is drawn on the write's connection and only after the re-check
                    // above, so a refusal raised there draws no number.
                    var allocation = new NumberingAllocator(new SqliteNumberingCounterStore(connection, deviceOrdinal))
                        .Allocate(numbering, instant.OccurredAtUtc, stock.Calendar);
                    var rows = new List<FinalisationRow>
                    {
                        ReturnRow(returnUid, allocation, definition.Uid, returnable, branchUid, reason, request.Note, total, entryUid,
                            actorUid, instant, operation.Key.Value),
                    };
                    for (var index = 0; index < plan.Lines.Count; index++)
                    {
                        // Line numbers are 1-based and follow the order of the asked lines.
                        rows.Add(LineRow(lineUids[index], returnUid, index + 1, plan.Lines[index]));
                    }

                    rows.Add(AccountRow(entryUid, returnable.SupplierUid, returnUid, allocation.DocumentNumber, reason, total, actorUid,
                        branchUid, instant));
                    var devices = new List<DeviceIntaked>();
                    // Each serial across all lines gets a state row marking it returned. A
                    // before-and-after device description is added only when the unit is found.
                    foreach (var serialUid in plan.Lines.SelectMany(line => line.Serials))
                    {
                        if (SqliteSerialStore.FindWithin(connection, serialUid, currency) is { } unit)
                        {
                            devices.Add(new DeviceIntaked(serialUid,
                                RegisterSerialOperation.Describe(unit with { State = SerialState.ReturnedToSupplier }),
                                RegisterSerialOperation.Describe(unit)));
                        }

                        rows.Add(SqliteSerialStore.StateRow(serialUid, SerialState.ReturnedToSupplier, null));
                    }

                    // The outcome reports what remains returnable on the first asked bill line
                    // only. That is the fresh returnable quantity minus every asked quantity on
                    // that bill line; for example, 5 returnable with asked lines of 2 and 1 on it
                    // leaves 2.
                    var first = now.Rows.First(row => row.BillLineUid == plan.Lines[0].BillLineUid);
                    outcome = new PurchaseReturnOutcome(
                        PurchaseReturnVerdict.Recorded, returnUid, allocation.DocumentNumber, total,
                        total > owedBefore,
                        first.Returnable - plan.Lines.Where(line => line.BillLineUid == first.BillLineUid)
                            .Aggregate(Quantity.FromScaledUnits(0, first.Returnable.Unit), (sum, line) => sum + line.Quantity),
                        Devices: devices.Count > 0 ? devices : null);
                    // Audit rows go into the same transaction when an in-transaction audit was
                    // supplied.
                    AuditWithin.AppendAll(withinAudit, connection, request.AuditWithin, outcome, instant.Timestamps);
                    return rows;
                },
                postCommit: (connection, instant, entries) =>
                {
                    // The goods leave the books at what they stood at; any difference from the credit
                    // the supplier gives is the return's variance.
                    var relieved = Money.FromScaledUnits(-entries.Sum(entry => entry.CostEffect.ScaledUnits), currency);
                    // The cost relieved is the negated sum of the stock entries' cost effects. The
                    // postings are built from that amount and from the credit total, and any gap
                    // between the two is the variance.
                    var legs = PurchasePostings.Return(total, relieved);
                    // The oplog entry is keyed by the journal operation. It is followed by an
                    // outbox item whose time is the instant's milliseconds times 1000, so it is
                    // stored in microseconds.
                    var appended = oplog.Append(connection, OplogEntityKind.PurchaseReturn, returnUid, operation.Key, instant.OccurredAtUtc);
                    new OutboxRepository(connection).Enqueue(
                        ids.NewId(), OutboxKind.LanUpstream,
                        LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, OplogEntityKind.PurchaseReturn, returnUid)),
                        deviceOrdinal, instant.OccurredAtUtc.ToUnixTimeMilliseconds() * 1000);
                    new SqliteOperationStore(connection).RecordResolution(operation.Complete(returnUid, instant.OccurredAtUtc));
                    // One new ledger uid is drawn for each leg the postings produced.
                    return LedgerRows.For(legs, [.. legs.Lines.Select(_ => ids.NewId())], NumberedDocumentType.PurchaseReturn, returnUid,
                        branchUid, deviceOrdinal, instant.OccurredAtUtc, instant.BusinessDay, instant.Timestamps.SystemClockUtc,
                        instant.Timestamps.Monotonic, instant.Timestamps.Confidence);
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (ReturnRefusal refusal)
        {
            // A refusal raised inside the write abandons the operation and returns as a refused
            // outcome instead of an exception.
            journal.Abandon(operation, stock.Effective);
            return PurchaseReturnOutcome.Refused(refusal.Verdict, currency);
        }
        catch
        {
            // Any other failure also abandons the operation and then rethrows.
            journal.Abandon(operation, stock.Effective);
            throw;
        }

        // This is assigned inside the first callback, which is the only place the recorded outcome
        // is built.
        return outcome;
    }

    /// <summary>
    /// The return's lines and the stock movements that take them out, or null when any line cannot go
    /// back as asked; <see cref="Refusal"/> then says why.
    /// </summary>
    private ReturnPlan? Plan(ReturnableBill bill, IReadOnlyList<PurchaseReturnLine> asked, Guid returnUid) =>
        Refusal(bill, asked) is PurchaseReturnVerdict.Recorded
            ? new ReturnPlan(
                [.. asked.Select(line => new PlannedLine(line.BillLineUid, line.ProductUid, line.Quantity.ToBase(), CostOf(bill, line),
                    line.LineTotal, line.BatchUid ?? bill.Rows.First(row => row.BillLineUid == line.BillLineUid).BatchUid,
                    line.SerialUids ?? []))],
                [.. asked.SelectMany(line => Movements(bill, line, returnUid))])
            : null;

    /// <summary>Why the lines cannot go back as asked; <see cref="PurchaseReturnVerdict.Recorded"/> when they can.</summary>
    private static PurchaseReturnVerdict Refusal(ReturnableBill bill, IReadOnlyList<PurchaseReturnLine> asked)
    {
        // Quantities are summed per bill line across all asked lines, so two asked lines on the
        // same bill line cannot together exceed what is returnable.
        var taking = new Dictionary<Guid, long>();
        // Quantities are summed per lot in the same way, and checked against what the lot still
        // holds at the location.
        var lots = new Dictionary<Guid, long>();
        foreach (var line in asked)
        {
            // A line that is not found leaves a default row with an empty uid, which the next
            // check treats as unknown.
            var row = bill.Rows.FirstOrDefault(candidate => candidate.BillLineUid == line.BillLineUid);
            var uid = row.BillLineUid;
            // An asked line also counts as unknown when its product differs from the product on
            // the bill line.
            if (uid != line.BillLineUid || uid == Guid.Empty || row.ProductUid != line.ProductUid)
            {
                return PurchaseReturnVerdict.UnknownLine;
            }

            // The quantity must be positive in base units. A zero credit is accepted, but a
            // negative one is not.
            var quantity = line.Quantity.ToBase().ScaledUnits;
            if (quantity <= 0 || line.LineTotal.IsNegative)
            {
                return PurchaseReturnVerdict.DoesNotReconcile;
            }

            taking[uid] = taking.GetValueOrDefault(uid) + quantity;
            // For example, with 3000000 returnable, asked lines of 2000000 and 2000000 sum to
            // 4000000 and are refused.
            if (taking[uid] > row.Returnable.ToBase().ScaledUnits)
            {
                return PurchaseReturnVerdict.ExceedsReturnable;
            }

            var serials = line.SerialUids ?? [];
            if (row.TracksUnits)
            {
                // A unit-tracked line needs exactly one serial per whole base unit; for example, a
                // quantity of 2000000 needs two serials.
                if (serials.Count * 1_000_000L != quantity)
                {
                    return PurchaseReturnVerdict.DevicesRequired;
                }

                // Every serial must be one of the line's own units that can still go back.
                if (serials.Any(serial => !row.Units!.Any(unit => unit.SerialUid == serial && unit.CanReturn)))
                {
                    return PurchaseReturnVerdict.DeviceNotReturnable;
                }
            }
            else if (serials.Count > 0)
            {
                // Serials on a line that does not track units are refused.
                return PurchaseReturnVerdict.DeviceNotReturnable;
            }

            // The lot comes from the asked line or, failing that, from the bill line.
            var lot = line.BatchUid ?? row.BatchUid;
            // A lot is required only when the product tracks lots and the bill actually holds lots
            // for it.
            if (lot is null && row.TracksLots && bill.LotRows.Any(held => held.ProductUid == row.ProductUid))
            {
                return PurchaseReturnVerdict.LotRequired;
            }

            if (lot is { } batch)
            {
                lots[batch] = lots.GetValueOrDefault(batch) + quantity;
                var held = bill.LotRows.FirstOrDefault(candidate => candidate.BatchUid == batch);
                // An unknown batch leaves a default lot row, so it is refused as ExceedsLot too.
                if (held.BatchUid != batch || lots[batch] > held.Remaining.ToBase().ScaledUnits)
                {
                    return PurchaseReturnVerdict.ExceedsLot;
                }
            }
        }

        return PurchaseReturnVerdict.Recorded;
    }

    /// <summary>The stock the line takes out of where the bill put it: one movement per unit for a unit-tracked line.</summary>
    private static IEnumerable<StockMovementRequest> Movements(ReturnableBill bill, PurchaseReturnLine line, Guid returnUid)
    {
        // Movements are built only after Refusal has passed, so the bill line is known to exist.
        var row = bill.Rows.First(candidate => candidate.BillLineUid == line.BillLineUid);
        var batch = line.BatchUid ?? row.BatchUid;
        var quantity = line.Quantity.ToBase();
        // A line with serials becomes one movement of one base unit per serial. Refusal has
        // already made the serial count match the quantity for unit-tracked lines.
        if (line.SerialUids is { Count: > 0 } serials)
        {
            // One base unit in scaled form, in the same unit as the line's base quantity.
            var one = Quantity.FromScaledUnits(1_000_000, quantity.Unit);
            return serials.Select(serial => new StockMovementRequest(
                line.ProductUid, bill.LocationUid, one, MovementDirection.Decrease, MovementReason.PurchaseReturn,
                StockSourceType.PurchaseReturn, returnUid, UnitCost: row.UnitCost, BatchUid: batch, SerialUid: serial));
        }

        // A line without serials becomes a single movement of its whole base quantity at the
        // bill's unit cost.
        return [new StockMovementRequest(
            line.ProductUid, bill.LocationUid, quantity, MovementDirection.Decrease, MovementReason.PurchaseReturn,
            StockSourceType.PurchaseReturn, returnUid, UnitCost: row.UnitCost, BatchUid: batch)];
    }

    /// <summary>
    /// The cost is always the bill line's own unit cost, never a value taken from the request.
    /// </summary>
    private static Money CostOf(ReturnableBill bill, PurchaseReturnLine line) =>
        bill.Rows.First(row => row.BillLineUid == line.BillLineUid).UnitCost;

    private FinalisationRow ReturnRow(
        Guid returnUid, NumberAllocation allocation, Guid seriesUid, ReturnableBill bill, Guid branchUid, string reason, string? note,
        Money total, Guid entryUid, Guid actorUid, StockMovementInstant instant, Guid operationUid) => new(
        """
        INSERT INTO purchase_return (
          uid, document_number, series_uid, business_number, supplier_uid, bill_uid, branch_uid, location_uid, reason, note,
          total_e4, ledger_entry_uid, user_uid, occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal,
          operation_uid)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19);
        """,
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, returnUid);
            raw.sqlite3_bind_text(statement, 2, allocation.DocumentNumber);
            SecurityRowStamp.BindUid(statement, 3, seriesUid);
            // The sequential number comes from the allocator, alongside its formatted document
            // number.
            raw.sqlite3_bind_int64(statement, 4, allocation.Number);
            SecurityRowStamp.BindUid(statement, 5, bill.SupplierUid);
            SecurityRowStamp.BindUid(statement, 6, bill.BillUid);
            SecurityRowStamp.BindUid(statement, 7, branchUid);
            SecurityRowStamp.BindUid(statement, 8, bill.LocationUid);
            raw.sqlite3_bind_text(statement, 9, reason);
            raw.sqlite3_bind_text(statement, 10, note ?? string.Empty);
            raw.sqlite3_bind_int64(statement, 11, total.ScaledUnits);
            SecurityRowStamp.BindUid(statement, 12, entryUid);
            SecurityRowStamp.BindUid(statement, 13, actorUid);
            // The return's time is kept in seconds, as the return reads take it.
            raw.sqlite3_bind_int64(statement, 14, instant.OccurredAtUtc.ToUnixTimeSeconds());
            raw.sqlite3_bind_int(statement, 15, instant.BusinessDay.DayNumber);
            // The system clock is stored in microseconds, unlike occurred_at_utc above.
            raw.sqlite3_bind_int64(statement, 16, SecurityRowStamp.ToMicroseconds(instant.Timestamps.SystemClockUtc));
            raw.sqlite3_bind_int(statement, 17, (int)instant.Timestamps.Confidence);
            raw.sqlite3_bind_int(statement, 18, deviceOrdinal);
            SecurityRowStamp.BindUid(statement, 19, operationUid);
        });

    private static FinalisationRow LineRow(Guid lineUid, Guid returnUid, int lineNo, PlannedLine line) => new(
        """
        INSERT INTO purchase_return_line (
          uid, return_uid, line_no, bill_line_uid, product_uid, quantity_e6, unit_cost_e4, line_total_e4, batch_uid, serial_uid)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10);
        """,
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, lineUid);
            SecurityRowStamp.BindUid(statement, 2, returnUid);
            raw.sqlite3_bind_int(statement, 3, lineNo);
            SecurityRowStamp.BindUid(statement, 4, line.BillLineUid);
            SecurityRowStamp.BindUid(statement, 5, line.ProductUid);
            // The quantity is stored in base units, the same quantity the movements take out.
            raw.sqlite3_bind_int64(statement, 6, line.Quantity.ScaledUnits);
            // Stores the bill's unit cost next to the credit the supplier gives. The two can
            // differ.
            raw.sqlite3_bind_int64(statement, 7, line.UnitCost.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 8, line.Credit.ScaledUnits);
            CatalogRead.BindNullableUid(statement, 9, line.BatchUid);
            // A line of one unit names it; a line of several leaves them to the stock ledger.
            CatalogRead.BindNullableUid(statement, 10, line.Serials.Count == 1 ? line.Serials[0] : null);
        });

    /// <summary>What the return takes off the supplier's account: the credit, owed back to the shop.</summary>
    private FinalisationRow AccountRow(
        Guid uid, Guid supplierUid, Guid returnUid, string documentNumber, string reason, Money total, Guid actorUid, Guid branchUid,
        StockMovementInstant instant) => new(
        """
        INSERT INTO party_ledger (
          uid, party_kind, party_uid, entry_type, document_type, document_uid, document_number,
          description, debit_e4, credit_e4, branch_uid, user_uid, device_ordinal, occurred_at_utc,
          sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, 0, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
        """,
        statement =>
        {
            // The total goes into debit_e4, while credit_e4 is fixed at 0 in the SQL.
            SecurityRowStamp.BindUid(statement, 1, uid);
            raw.sqlite3_bind_int(statement, 2, (int)PartyKind.Supplier);
            SecurityRowStamp.BindUid(statement, 3, supplierUid);
            raw.sqlite3_bind_int(statement, 4, (int)LedgerEntryType.Return);
            raw.sqlite3_bind_int(statement, 5, (int)NumberedDocumentType.PurchaseReturn);
            SecurityRowStamp.BindUid(statement, 6, returnUid);
            raw.sqlite3_bind_text(statement, 7, documentNumber);
            raw.sqlite3_bind_text(statement, 8, reason);
            raw.sqlite3_bind_int64(statement, 9, total.ScaledUnits);
            SecurityRowStamp.BindUid(statement, 10, branchUid);
            SecurityRowStamp.BindUid(statement, 11, actorUid);
            // Fills the remaining placeholders, ?12 through ?17, with the device ordinal and the
            // instant's timestamps.
            SaleDocumentRows.BindDeviceAndTime(statement, 12, deviceOrdinal, instant.Timestamps);
        });

    /// <summary>One line of the return as it is written: the base quantity, the bill's cost and the credit given.</summary>
    private sealed record PlannedLine(
        Guid BillLineUid, Guid ProductUid, Quantity Quantity, Money UnitCost, Money Credit, Guid? BatchUid, IReadOnlyList<Guid> Serials);

    /// <summary>
    /// Holds the planned lines alongside the movements built from the same asked lines.
    /// </summary>
    private sealed record ReturnPlan(IReadOnlyList<PlannedLine> Lines, IReadOnlyList<StockMovementRequest> Movements);

    /// <summary>A return refused inside its write; nothing it built lands.</summary>
    private sealed class ReturnRefusal(PurchaseReturnVerdict verdict) : Exception
    {
        /// <summary>
        /// The verdict is carried out of the write to the catch in ReturnAsync.
        /// </summary>
        public PurchaseReturnVerdict Verdict { get; } = verdict;
    }
}
