/*
 * Saves purchase order drafts and applies the later acts on them (approve, send, mark shared,
 * reopen, close short, cancel) to a SQLite datastore. SaveDraftAsync checks the supplier,
 * location, lines and total through reads before it writes anything. It then submits its work
 * through the writer, and ActAsync goes straight to that step. Both run their work inside
 * Transaction, which begins an immediate transaction and commits only when the outcome is Applied;
 * a refusal rolls back. A new draft draws its document number on the transaction's own connection,
 * so the numbering and the order insert belong to one transaction. Both methods take their
 * timestamps from one SecurityRowStamp, once per call.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Application.Procurement;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Procurement;

/// <summary>Drafts, approval, closing, and cancellation of Purchase Orders.</summary>
public sealed class PurchaseOrderService : IPurchaseOrderWriter
{
    /// <summary>
    /// Every SQL statement here runs on a connection this writer hands out: Read for the checks
    /// done before a save, Submit for the transactional writes.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly INumberingSeriesStore series;
    private readonly ISupplierStore suppliers;
    private readonly IStockedProductQuery products;
    private readonly IIdGenerator ids;
    private readonly BusinessDayCalendar calendar;
    /// <summary>
    /// Built once in the constructor from the clock, confidence callback and device ordinal; each
    /// call takes one set of timestamps from it, so every column written in that call shares a
    /// single instant.
    /// </summary>
    private readonly SecurityRowStamp stamp;
    /// <summary>
    /// Every Money value this service produces is in this currency, including the totals carried by
    /// refusals.
    /// </summary>
    private readonly Currency currency;
    /// <summary>
    /// Selects the numbering series for new orders and is stored on each inserted order row.
    /// </summary>
    private readonly Guid branchUid;
    /// <summary>
    /// Written on each new order row and handed to the numbering counter store when a number is
    /// allocated.
    /// </summary>
    private readonly int deviceOrdinal;

    public PurchaseOrderService(
        DatastoreWriter writer,
        INumberingSeriesStore series,
        ISupplierStore suppliers,
        IStockedProductQuery products,
        IIdGenerator ids,
        IClock clock,
        Func<TimeConfidence> confidence,
        BusinessDayCalendar calendar,
        Currency currency,
        Guid branchUid,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(calendar);

        this.writer = writer;
        this.series = series;
        this.suppliers = suppliers;
        this.products = products;
        this.ids = ids;
        this.calendar = calendar;
        this.currency = currency;
        this.branchUid = branchUid;
        this.deviceOrdinal = deviceOrdinal;
        // The clock and confidence callback are not kept as fields; only the stamp holds them.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public async Task<PurchaseOrderOutcome> SaveDraftAsync(
        Guid actorUid,
        PurchaseOrderDraft draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        cancellationToken.ThrowIfCancellationRequested();

        // The series is resolved even for an edit. For an edit it supplies only seriesUid, which
        // falls back to Guid.Empty when no series resolves.
        var definition = NumberingSeriesResolver.Resolve(series, NumberedDocumentType.PurchaseOrder, branchUid, registerUid: null);
        var timestamps = stamp.Take();

        // A repeated first save (a client key already stored, no order uid yet) returns the stored
        // order as it stands now, so a replay never allocates a second number; a save naming its
        // order updates that order.
        var existing = draft.OrderUid is null ? Replay(draft.ClientKey) : null;
        if (existing is not null)
            return existing.Value;

        // Guid.Empty means the order has no supplier; it passes this check and is stored as NULL.
        // Any other uid must be found with Active status, so a supplier that exists but is
        // inactive is refused as unknown.
        var supplier = suppliers.Find(draft.SupplierUid);
        if (draft.SupplierUid != Guid.Empty && supplier is not { Status: SupplierStatus.Active })
            return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.UnknownSupplier, currency, null);
        // An expected date equal to the order date passes; only a strictly earlier one is refused.
        if (draft.ExpectedDate < draft.OrderDate)
            return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.ExpectedBeforeOrderDate, currency, null);

        var location = writer.Read(connection => CatalogRead.Count(connection,
            "SELECT count(*) FROM stock_location WHERE uid = ?1 AND is_active = 1;",
            statement => SecurityRowStamp.BindUid(statement, 1, draft.LocationUid)));
        // The count query must return exactly 1, so an unknown or inactive location is refused
        // before any write.
        // The verdicts name no location, so an order for an unknown place is refused as an unknown order.
        if (location != 1) return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.UnknownOrder, currency, null);

        // The first failing line wins, and its refusal carries that line's zero-based index.
        if (LineRefusal(draft.Lines) is { } lineRefusal)
            return lineRefusal;

        // A sum that overflows is refused as an invalid line even when every line passed its own checks.
        Money total;
        try
        {
            total = draft.Lines.Aggregate(Money.Zero(currency), (sum, line) => sum + line.CountedTotal(currency));
        }
        catch (OverflowException)
        {
            return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.LineTotalInvalid, currency, null);
        }

        // Only a new order draws a number, so only it needs a series that builds.
        NumberingSeries? numbering = null;
        if (draft.OrderUid is null)
        {
            // A missing definition and a definition that fails to build are both refused the same
            // way; the build error detail is discarded.
            if (definition is null || !definition.TryBuild(out var built, out _))
                return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.NoNumberingSeries, currency, null);
            numbering = built;
        }

        // The business day is stored only when an order is inserted; UpdateDraft does not change
        // it.
        var businessDay = calendar.DayOf(timestamps.OccurredAtUtc);
        var isNew = draft.OrderUid is null;

        // An edit keeps its order uid, but every line gets a fresh uid, because the old lines are
        // deleted and inserted again below.
        var orderUid = draft.OrderUid ?? ids.NewId();
        var seriesUid = definition?.Uid ?? Guid.Empty;
        var lineUids = draft.Lines.Select(_ => ids.NewId()).ToList();

        // The caller's token is checked only on entry. The submitted write receives
        // CancellationToken.None.
        return await writer.Submit(connection => Transaction(connection, () =>
        {
            var documentNumber = string.Empty;
            if (isNew)
            {
                // The counter store is built on the transaction's connection, so drawing the
                // number runs inside the same BEGIN IMMEDIATE as the order insert.
                var allocation = new NumberingAllocator(new SqliteNumberingCounterStore(connection, deviceOrdinal))
                    .Allocate(numbering!, timestamps.OccurredAtUtc, calendar);
                documentNumber = allocation.DocumentNumber;
                InsertOrder(connection, orderUid, allocation, seriesUid, draft, total,
                    actorUid, timestamps, businessDay);
            }
            else
            {
                // The status is read again inside the transaction, so an order that stopped being
                // a draft after the caller loaded it is refused with WrongStatus.
                var present = OrderFacts.Read(connection, orderUid, currency);
                switch (present)
                {
                    case null:
                        return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.UnknownOrder, currency, null);
                    case { Status: not PurchaseOrderStatus.Draft }:
                        return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.WrongStatus, currency, null);
                }

                documentNumber = present.DocumentNumber;
                // Editing clears any recorded approval, so a draft changed after approval must be
                // approved again.
                UpdateDraft(connection, orderUid, draft, total, actorUid, timestamps);
                // The order's old lines are dropped so the loop below can store the draft's lines
                // afresh, renumbered from 1.
                SecurityRowStamp.Execute(connection,
                    "DELETE FROM purchase_order_line WHERE order_uid = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, orderUid));
            }

            // Line numbers are one-based and follow the draft's list order; for example, three
            // lines are stored as 1, 2 and 3, each with the uid at the same index in lineUids.
            for (var index = 0; index < draft.Lines.Count; index++)
                InsertLine(connection, lineUids[index], orderUid, index + 1, draft.Lines[index]);

            // Applied makes Transaction commit; the last argument false marks this outcome as a
            // fresh save rather than a replay.
            return new PurchaseOrderOutcome(PurchaseOrderVerdict.Applied, orderUid,
                documentNumber, PurchaseOrderStatus.Draft, total, null, false);
        }), CancellationToken.None).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<PurchaseOrderOutcome> ActAsync(
        Guid actorUid,
        PurchaseOrderAct act,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(act);
        cancellationToken.ThrowIfCancellationRequested();

        var timestamps = stamp.Take();
        // This one Unix-seconds value is written by every approval, end or pair update this act
        // makes.
        var at = timestamps.OccurredAtUtc.ToUnixTimeSeconds();
        // Null and whitespace-only reasons both become empty, so a reason of only spaces still
        // fails ReasonRequired for close and cancel.
        var reason = (act.Reason ?? string.Empty).Trim();

        return await writer.Submit(connection => Transaction(connection, () =>
        {
            // The order is read inside the transaction, so the status checks below see the state
            // the writes will change.
            var facts = OrderFacts.Read(connection, act.OrderUid, currency);
            if (facts is null) return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.UnknownOrder, currency, null);

            switch (act.Kind)
            {
                case PurchaseOrderActKind.Approve:
                {
                    // Approval is only allowed while the order is a draft; the status itself is
                    // left unchanged.
                    if (facts.Status is not PurchaseOrderStatus.Draft)
                        return Reject(PurchaseOrderVerdict.WrongStatus);

                    // An approval is recorded on the draft; sending it is a separate act.
                    SetPair(connection, facts.OrderUid, "approved_by", "approved_at_utc", actorUid, at);
                    return Recorded(PurchaseOrderStatus.Draft);
                }
                case PurchaseOrderActKind.Send:
                case PurchaseOrderActKind.MarkShared:
                {
                    var status = PurchaseOrderStatus.Sent;
                    // Only a draft may be sent, to the one status PurchaseOrderTransitions.FromDraft
                    // accepts; acknowledging a shared edit re-sends an order already sent.
                    if (!PurchaseOrderTransitions.FromDraft(status)
                        || (act.Kind == PurchaseOrderActKind.Send && facts.Status is not PurchaseOrderStatus.Draft)
                        || (act.Kind == PurchaseOrderActKind.MarkShared && facts.Status is not PurchaseOrderStatus.Sent))
                        return Reject(PurchaseOrderVerdict.WrongStatus);

                    // An order above the approval threshold goes out only with an approval, the
                    // one named with this act or one already recorded on the draft.
                    if (act.Kind == PurchaseOrderActKind.Send && act.ApprovalThreshold.ScaledUnits > 0
                        && facts.Total > act.ApprovalThreshold && act.ApprovedBy is null && facts.ApprovedBy is null)
                        return Reject(PurchaseOrderVerdict.ApprovalRequired);

                    // An approver named with the act is recorded for Send and for MarkShared
                    // alike. Only the status column changes besides.
                    if (act.ApprovedBy is { } approver)
                        SetPair(connection, facts.OrderUid, "approved_by", "approved_at_utc", approver, at);
                    SetStatus(connection, facts.OrderUid, status);
                    return Recorded(status);
                }
                case PurchaseOrderActKind.Reopen:
                {
                    if (!PurchaseOrderTransitions.CanReopen(facts.Status))
                        return Reject(PurchaseOrderVerdict.WrongStatus);

                    // Besides returning the order to draft, this clears the sent, approved and
                    // shared stamps, so a reopened order needs a new approval before going out
                    // above the threshold.
                    Reopen(connection, facts.OrderUid);
                    return Recorded(PurchaseOrderStatus.Draft);
                }
                case PurchaseOrderActKind.CloseShort:
                {
                    // The reason is checked before the status, so a blank reason on an order that
                    // cannot be closed reports ReasonRequired rather than WrongStatus.
                    if (reason.Length == 0) return Reject(PurchaseOrderVerdict.ReasonRequired);

                    if (!PurchaseOrderTransitions.CanClose(facts.Status))
                        return Reject(PurchaseOrderVerdict.WrongStatus);

                    End(connection, facts.OrderUid, PurchaseOrderStatus.Closed, actorUid, at, reason);
                    return Recorded(PurchaseOrderStatus.Closed);
                }
                case PurchaseOrderActKind.Cancel:
                {
                    // As with closing short, a blank reason is reported before any status problem.
                    if (reason.Length == 0) return Reject(PurchaseOrderVerdict.ReasonRequired);

                    if (!PurchaseOrderTransitions.CanCancel(facts.Status))
                        return Reject(PurchaseOrderVerdict.WrongStatus);

                    End(connection, facts.OrderUid, PurchaseOrderStatus.Cancelled, actorUid, at, reason);
                    return Recorded(PurchaseOrderStatus.Cancelled);
                }
            }
            // An act kind not handled above is refused as WrongStatus, so nothing is committed.
            return Reject(PurchaseOrderVerdict.WrongStatus);

            // A rejection reports the order's stored status and total, as they were before the
            // act.
            PurchaseOrderOutcome Reject(PurchaseOrderVerdict verdict) =>
                new PurchaseOrderOutcome(verdict, facts.OrderUid, facts.DocumentNumber, facts.Status, facts.Total, null, false);

            // A recorded act reports the new status but the total read before the act; none of
            // these acts changes the total.
            PurchaseOrderOutcome Recorded(PurchaseOrderStatus status) =>
                new PurchaseOrderOutcome(PurchaseOrderVerdict.Applied, facts.OrderUid, facts.DocumentNumber, status, facts.Total, null, false);
        }), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs body inside a single SQLite transaction and commits it only when the outcome reports
    /// Applied.
    /// </summary>
    private static PurchaseOrderOutcome Transaction(DatastoreConnection connection, Func<PurchaseOrderOutcome> body)
    {
        // IMMEDIATE takes the write lock at the start, so the reads inside body see a state no
        // other writer can change before the commit.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            var outcome = body();
            // A refusal rolls back, which also undoes anything body wrote before it decided to
            // refuse.
            SqliteCall.Execute(connection.Handle, outcome.Applied ? "COMMIT;" : "ROLLBACK;");
            return outcome;
        }
        catch
        {
            // The rollback's own failure is swallowed in TryRollback, so the exception raised by
            // body is the one that propagates.
            TryRollback(connection);
            throw;
        }
    }

    /// <summary>
    /// Checks each line in order: product known, product stocked, quantity positive, quantity in
    /// the base unit, cost consistent, pack consistent. It returns null when every line passes.
    /// </summary>
    private PurchaseOrderOutcome? LineRefusal(IReadOnlyList<PurchaseOrderLine> lines)
    {
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var product = products.Find(line.ProductUid);

            if (product is null) return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.UnknownProduct, currency, index);
            // Service and non-stocked products cannot be ordered, since purchase order lines must be
            // stocked.
            if (product.Value.Type is ProductType.Service or ProductType.NonStocked) return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.LineIsNotStocked, currency, index);

            // The quantity must be specified, non-zero and non-negative.
            if (line.Quantity is not { IsSpecified: true, IsZero: false, IsNegative: false })  return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.QuantityNotPositive, currency, index);

            // The unit must equal the product's base unit exactly; no conversion is attempted
            // here.
            if (!line.Quantity.Unit.Equals(product.Value.BaseUnit)) return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.QuantityNotInBaseUnit, currency, index);

            // A priced line needs a non-negative cost and a written total that WrittenLineTotals
            // accepts. An unpriced line may not carry a written total at all.
            if (line.UnitCost is { } cost)
            {
                if (cost.IsNegative) return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.CostNegative, currency, index);

                if (WrittenLineTotals.Check(line.LineTotalAsWritten, cost, line.Quantity) != WrittenTotalFault.None)
                    return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.LineTotalInvalid, currency, index);
            }
            else if (line.LineTotalAsWritten.HasValue) return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.LineTotalInvalid, currency, index);

            // The writer is passed in, so the guard can read the pack definitions. Findings other
            // than the two handled here let the line pass.
            switch (PackedLineGuard.Check(writer, line.ProductUid, product.Value, line.PackUnitCode, line.PackFactor,
                         line.PackQuantity, line.Quantity))
            {
                case PackedLineFinding.Inconsistent: return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.PackInvalid, currency, index);
                case PackedLineFinding.NotAvailable:  return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.PackNotAvailable, currency, index);
            }
        }
        return null;
    }

    /// <summary>
    /// Looks up an order by client key and returns it as a replayed Applied outcome carrying the
    /// stored status and total. The incoming draft is neither checked nor applied.
    /// </summary>
    private PurchaseOrderOutcome? Replay(Guid clientKey)
    {
        return writer.Read(connection =>
        {
            var statement = SqliteCall.PrepareForRead(connection.Handle,
                "SELECT uid, document_number, status, total_e4 FROM purchase_order WHERE client_key = ?1;");
            try
            {
                SecurityRowStamp.BindUid(statement, 1, clientKey);

                // When Step finds no row the result is null. Only the first matching row is read.
                return SqliteCall.Step(statement, connection.Handle)
                    ? new PurchaseOrderOutcome(
                        PurchaseOrderVerdict.Applied,
                        ProcurementRead.Uid(statement, 0),
                        ProcurementRead.Text(statement, 1),
                        (PurchaseOrderStatus)raw.sqlite3_column_int(statement, 2),
                        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 3), currency),
                        null, true)
                    : (PurchaseOrderOutcome?)null;
            }
            finally
            {
                // The statement is finalized whether the step succeeds or throws.
                raw.sqlite3_finalize(statement);
            }
        });
    }

    private void InsertOrder(
        DatastoreConnection connection,
        Guid orderUid,
        NumberAllocation allocation,
        Guid seriesUid,
        PurchaseOrderDraft draft,
        Money total,
        Guid actorUid,
        DocumentTimestamps timestamps,
        DateOnly businessDay)
    {
        // The literal status 1 is the draft status that UpdateDraft's guard and Reopen also use.
        // Parameters ?13 and ?14 are bound twice, so a new order starts with edited_by and
        // edited_at_utc equal to its creator and creation time.
        const string order = """
            INSERT INTO purchase_order
              (uid, document_number, series_uid, business_number, client_key, supplier_uid,
               branch_uid, location_uid, order_day, expected_day, status, note, total_e4,
               created_by, created_at_utc, business_day, edited_by, edited_at_utc,
               sys_clock_utc, time_confidence, device_ordinal)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, 1, ?11, ?12, ?13, ?14, ?15, ?13, ?14,
                    ?16, ?17, ?18);
            """;

        SecurityRowStamp.Execute(connection, order, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, orderUid);
            raw.sqlite3_bind_text(statement, 2, allocation.DocumentNumber);
            SecurityRowStamp.BindUid(statement, 3, seriesUid);
            raw.sqlite3_bind_int64(statement, 4, allocation.Number);
            SecurityRowStamp.BindUid(statement, 5, draft.ClientKey);
            BindOptionalUid(statement, 6, draft.SupplierUid);
            SecurityRowStamp.BindUid(statement, 7, branchUid);
            SecurityRowStamp.BindUid(statement, 8, draft.LocationUid);
            raw.sqlite3_bind_int(statement, 9, draft.OrderDate.DayNumber);
            BindOptionalDay(statement, 10, draft.ExpectedDate);
            // The note is trimmed, and a null note is stored as empty text.
            raw.sqlite3_bind_text(statement, 11, (draft.Note ?? string.Empty).Trim());
            // The total is stored as the Money scaled integer, in the total_e4 column.
            raw.sqlite3_bind_int64(statement, 12, total.ScaledUnits);
            SecurityRowStamp.BindUid(statement, 13, actorUid);
            raw.sqlite3_bind_int64(statement, 14, timestamps.OccurredAtUtc.ToUnixTimeSeconds());
            raw.sqlite3_bind_int(statement, 15, businessDay.DayNumber);
            raw.sqlite3_bind_int64(statement, 16, timestamps.SystemClockUtc.ToUnixTimeSeconds());
            raw.sqlite3_bind_int(statement, 17, (int)timestamps.Confidence);
            raw.sqlite3_bind_int(statement, 18, deviceOrdinal);
        });
    }


    private static void UpdateDraft(DatastoreConnection connection, Guid orderUid, PurchaseOrderDraft draft, Money total, Guid actorUid, DocumentTimestamps timestamps)
    {
        // The status = 1 guard leaves a non-draft row untouched. The number, series, client key
        // and creation fields are never changed by an edit.
        const string command = """
            UPDATE purchase_order
               SET supplier_uid = ?2, location_uid = ?3, order_day = ?4, expected_day = ?5,
                   note = ?6, total_e4 = ?7, edited_by = ?8, edited_at_utc = ?9,
                   approved_by = NULL, approved_at_utc = NULL
             WHERE uid = ?1 AND status = 1;
            """;


        SecurityRowStamp.Execute(connection, command, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, orderUid);
            BindOptionalUid(statement, 2, draft.SupplierUid);
            SecurityRowStamp.BindUid(statement, 3, draft.LocationUid);
            raw.sqlite3_bind_int(statement, 4, draft.OrderDate.DayNumber);
            BindOptionalDay(statement, 5, draft.ExpectedDate);
            raw.sqlite3_bind_text(statement, 6, (draft.Note ?? string.Empty).Trim());
            raw.sqlite3_bind_int64(statement, 7, total.ScaledUnits);
            SecurityRowStamp.BindUid(statement, 8, actorUid);
            raw.sqlite3_bind_int64(statement, 9, timestamps.OccurredAtUtc.ToUnixTimeSeconds());
        });
    }

    private static void InsertLine(
        DatastoreConnection connection,
        Guid uid,
        Guid orderUid,
        int lineNo,
        PurchaseOrderLine line)
    {
        const string command = """
            INSERT INTO purchase_order_line
              (uid, order_uid, line_no, product_uid, quantity_e6, unit_cost_e4, line_total_e4,
               unit_code, unit_factor, unit_quantity_e6, cost_unknown)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11);
            """;

        SecurityRowStamp.Execute(connection, command, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, uid);
            SecurityRowStamp.BindUid(statement, 2, orderUid);
            raw.sqlite3_bind_int(statement, 3, lineNo);
            SecurityRowStamp.BindUid(statement, 4, line.ProductUid);
            // The quantity is converted to the base unit before storage, as the quantity_e6 scaled
            // value.
            raw.sqlite3_bind_int64(statement, 5, line.Quantity.ToBase().ScaledUnits);
            // A missing cost or total is stored as 0, and cost_unknown is set to 1 for an unpriced
            // line, which tells an unknown price apart from a zero one.
            raw.sqlite3_bind_int64(statement, 6, line.UnitCost is { } cost ? cost.ScaledUnits : 0L);
            raw.sqlite3_bind_int64(statement, 7, line.LineTotal is { } total ? total.ScaledUnits : 0L);
            // Fills parameters 8 through 10 with the pack unit code, factor and quantity, which is
            // why the next binding starts at 11.
            PackedLineColumns.Bind(statement, 8, line.PackUnitCode, line.PackFactor, line.PackQuantity);
            raw.sqlite3_bind_int(statement, 11, line.IsPriced ? 0 : 1);
        });
    }

    private static void SetPair(
        DatastoreConnection connection,
        Guid orderUid,
        string byColumn,
        string atColumn,
        Guid by,
        long at)
    {
        // Column names cannot be bound as parameters, so they are interpolated; the callers in
        // this class pass literal column names.
        var command = $"UPDATE purchase_order SET {byColumn} = ?2, {atColumn} = ?3 WHERE uid = ?1;";

        SecurityRowStamp.Execute(connection, command, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, orderUid);
            SecurityRowStamp.BindUid(statement, 2, by);
            raw.sqlite3_bind_int64(statement, 3, at);
        });
    }

    /// <summary>
    /// The SQL has no status guard; callers check the transition before calling.
    /// </summary>
    private static void SetStatus(DatastoreConnection connection, Guid orderUid, PurchaseOrderStatus status)
    {
        SecurityRowStamp.Execute(connection,
            "UPDATE purchase_order SET status = ?2 WHERE uid = ?1;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, orderUid);
                raw.sqlite3_bind_int(statement, 2, (int)status);
            });
    }

    private static void Reopen(DatastoreConnection connection, Guid orderUid)
    {
        // The status = 2 guard limits the update to a row in that status; other rows are left
        // unchanged.
        const string command = """
            UPDATE purchase_order
               SET status = 1,
                   sent_by = NULL, sent_at_utc = NULL,
                   approved_by = NULL, approved_at_utc = NULL,
                   shared_by = NULL, shared_at_utc = NULL
             WHERE uid = ?1 AND status = 2;
            """;

        SecurityRowStamp.Execute(connection, command,
            statement => SecurityRowStamp.BindUid(statement, 1, orderUid));
    }

    private static void End(
        DatastoreConnection connection,
        Guid orderUid,
        PurchaseOrderStatus status,
        Guid by,
        long at,
        string reason)
    {
        // Closing short and cancelling share the ended_by, ended_at_utc and end_reason columns;
        // only the status tells them apart.
        const string command =
        "UPDATE purchase_order SET status = ?2, ended_by = ?3, ended_at_utc = ?4, end_reason = ?5 WHERE uid = ?1;";

        SecurityRowStamp.Execute(connection, command, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, orderUid);
            raw.sqlite3_bind_int(statement, 2, (int)status);
            SecurityRowStamp.BindUid(statement, 3, by);
            raw.sqlite3_bind_int64(statement, 4, at);
            raw.sqlite3_bind_text(statement, 5, reason);
        });
    }

    /// <summary>
    /// Guid.Empty is stored as NULL, which is how a draft without a supplier is saved.
    /// </summary>
    private static void BindOptionalUid(sqlite3_stmt statement, int index, Guid uid)
    {
        if (uid == Guid.Empty)
        {
            raw.sqlite3_bind_null(statement, index);
            return;
        }

        SecurityRowStamp.BindUid(statement, index, uid);
    }

    /// <summary>
    /// A missing day is stored as NULL; otherwise the DateOnly day number is stored.
    /// </summary>
    private static void BindOptionalDay(sqlite3_stmt statement, int index, DateOnly? day)
    {
        if (day is { } value) raw.sqlite3_bind_int(statement, index, value.DayNumber); else raw.sqlite3_bind_null(statement, index);
    }

    /// <summary>
    /// Swallows a failed ROLLBACK so that the caller's exception is the one that surfaces.
    /// </summary>
    private static void TryRollback(DatastoreConnection connection)
    {
        try
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
        }
        catch (SqliteOperationException)
        {
        }
    }
}
