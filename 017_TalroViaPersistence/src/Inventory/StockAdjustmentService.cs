/*
 * Records stock adjustment documents and turns device variant moves, device cost corrections and
 * earlier variant splits into such documents. Each entry point first validates the request and
 * answers a repeated client key from the stored document. It then builds stock movement requests
 * and signed document lines, with serial moves or pinned pool figures where needed, and hands them
 * to one shared batch commit along with in-write checks and extra rows. Facts read before the
 * write are checked again inside it, and a mismatch throws AdjustmentRefusal. Publishing earlier
 * splits writes documents, with a journal operation per source, inside one immediate SQLite
 * transaction. ResolveDistribution and JudgeDistribution read and judge moving a parent product's
 * plain stock, lots and units onto its live variants.
 */
using SQLitePCL;
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

public sealed partial class StockAdjustmentService : IDeviceCostCorrector, IDeviceVariantWriter, IVariantStockDistributor,
    IEarlierVariantSplitPublisher, IAdjustmentWriter, IWritesAuditWithinTransaction
{
    /// <summary>
    /// Longest note, or trimmed cost-correction reason, in characters; PrepareApply,
    /// MoveToVariantAsync and CorrectCostAsync all check against it.
    /// </summary>
    private const int NoteLimit = 1000;

    // The serial states that still hold a unit in a location; a held unit is plain stock no more.
    private static readonly string HeldSerialStates =
        string.Join(", ", SerialStateRules.Held.Select(state => ((int)state).ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Supplies the instant each commit is stamped with (TakeInstant) and the effective time used
    /// when journal operations are opened.
    /// </summary>
    private readonly StockLedgerWriter stock;
    /// <summary>
    /// Read runs a callback on a connection and returns its result; Submit is also used here for
    /// the one explicit write transaction, publishing earlier splits.
    /// </summary>
    private readonly DatastoreWriter reads;
    private readonly INumberingSeriesStore series;
    private readonly IStockedProductQuery products;
    private readonly IStockLedgerQuery ledger;
    private readonly ISerialStore serials;
    /// <summary>
    /// Reads a unit's current state on the write's own connection during RecheckWithin.
    /// </summary>
    private readonly IUnitRows units;
    private readonly IIdGenerator ids;
    private readonly BusinessDayCalendar calendar;
    private readonly Currency currency;
    private readonly Guid branchUid;
    /// <summary>
    /// Written into every document row and passed to the numbering counter store, the journal and
    /// replication, so numbers and queued operations are kept apart per device.
    /// </summary>
    private readonly int deviceOrdinal;
    /// <summary>
    /// Opens one operation per earlier split source; those whose document is not written are
    /// abandoned.
    /// </summary>
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    private readonly Func<NegativeStockPolicy>? negativeStock;
    /// <summary>
    /// Only its presence is read here, through AuditsWithinTransaction.
    /// </summary>
    private readonly InTransactionAudit? withinAudit;

    /// <summary>
    /// The reference dependencies are null-checked; currency, branchUid and deviceOrdinal are
    /// stored as given, and the last two parameters may be null.
    /// </summary>
    public StockAdjustmentService(
        StockLedgerWriter stock,
        DatastoreWriter reads,
        INumberingSeriesStore series,
        IStockedProductQuery products,
        IStockLedgerQuery ledger,
        ISerialStore serials,
        IUnitRows units,
        IIdGenerator ids,
        BusinessDayCalendar calendar,
        Currency currency,
        Guid branchUid,
        int deviceOrdinal,
        OperationJournal journal,
        OplogWriter oplog,
        Func<NegativeStockPolicy>? negativeStock = null,
        InTransactionAudit? withinAudit = null)
    {
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(serials);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        this.stock = stock;
        this.reads = reads;
        this.series = series;
        this.products = products;
        this.ledger = ledger;
        this.serials = serials;
        this.units = units;
        this.ids = ids;
        this.calendar = calendar;
        this.currency = currency;
        this.branchUid = branchUid;
        this.deviceOrdinal = deviceOrdinal;
        this.journal = journal;
        this.oplog = oplog;
        this.negativeStock = negativeStock;
        this.withinAudit = withinAudit;
    }

    /// <summary>Intake audit rows are chained inside the adjustment's own transaction when an
    /// in-transaction audit writer was given.</summary>
    public bool AuditsWithinTransaction => withinAudit is not null;

    /// <summary>
    /// Records one adjustment document: its lines move stock at the location, valued by the
    /// ledger, under the request's reason. A repeated client key answers with the document it
    /// recorded first.
    /// </summary>
    public async Task<AdjustmentOutcome> ApplyAsync(
        Guid actorUid, Guid? registerUid, NewAdjustment request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The replay lookup runs only for a present, non-empty client key; a request without one
        // always goes on to a fresh document, so two keyless requests record two documents.
        if (request.ClientKey is { } key && key != Guid.Empty && Replay(key) is { } replayed)
        {
            return replayed;
        }

        // All validation and reads happen here, before any write; nothing has been written when a
        // refusal comes back.
        var prepared = PrepareApply(request);
        if (prepared.Prepared is not { } document)
        {
            // Every shown Refused call passes an outcome, so a missing prepared document always
            // comes with a refusal.
            return prepared.Refusal!.Value;
        }

        // The document is committed as a batch of one.
        return await CommitOneAsync(actorUid, registerUid, document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Voids an adjustment document with a compensating document that moves every one of its
    /// ledger rows back at the value it was recorded at.
    /// </summary>
    public async Task<AdjustmentOutcome> VoidAsync(
        Guid actorUid, Guid? registerUid, AdjustmentVoidRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The request's DocumentUid is matched against the stored client_key column, so a void
        // sent again with the same value answers with the document first recorded under it.
        if (Replay(request.DocumentUid) is { } replayed)
        {
            return replayed;
        }

        // Builds the compensating document described above without writing it.
        var prepared = PrepareVoid(request);
        if (prepared.Prepared is not { } document)
        {
            return prepared.Refusal!.Value;
        }

        return await CommitOneAsync(actorUid, registerUid, document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Commits one prepared document with no before-hook, stamped at the ledger's current instant,
    /// and answers with its single outcome.
    /// </summary>
    private async Task<AdjustmentOutcome> CommitOneAsync(
        Guid actorUid, Guid? registerUid, PreparedAdjustment document, CancellationToken cancellationToken)
    {
        // If the insert hits a SQLite constraint and the request carried a client key that now
        // replays, the exception filter below answers with that document. Any other failure, or a
        // key still without a document, propagates.
        try
        {
            var committed = await CommitManyAsync(
                actorUid, registerUid, [document], before: null, after: null!, stock.TakeInstant(), cancellationToken)
                .ConfigureAwait(false);
            if (committed.Refused is { } verdict)
            {
                // A batch refusal becomes an outcome with no document uid, an empty number, zero
                // lines and not replayed, carrying the failing line and the quantity that was
                // available.
                return new AdjustmentOutcome(verdict, default, string.Empty, 0, committed.Line, false, committed.Available);
            }

            return committed.Outcomes[0];
        }
        catch (SqliteOperationException exception) when (exception.ResultCode == Constraint
            && document.Request.ClientKey is { } key && Replay(key) is { } raced)
        {
            // Another writer recorded the same client key first: answer with its document.
            return raced;
        }
    }

    /// <summary>
    /// Validates an adjustment and names the movements, lines and serial moves it would write,
    /// without writing; the refusal names the first line that fails.
    /// </summary>
    internal PrepareOutcome PrepareApply(NewAdjustment request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A document without lines is refused before the reason, the note or numbering are looked
        // at.
        if (request.Lines.Count == 0)
        {
            return PrepareOutcome.Refused(new AdjustmentOutcome(AdjustmentVerdict.RefusedNoLines));
        }

        // A null note counts as empty. An unpermitted reason and an overlong note both answer
        // RefusedReason.
        if (!AdjustmentReasons.Permits(request.Reason) || (request.Note ?? string.Empty).Length > NoteLimit)
        {
            return PrepareOutcome.Refused(new AdjustmentOutcome(AdjustmentVerdict.RefusedReason));
        }

        // The series is resolved before any line, so a branch with no usable series refuses the
        // whole document.
        if (ResolveSeries() is not { } numbering)
        {
            return PrepareOutcome.Refused(new AdjustmentOutcome(AdjustmentVerdict.RefusedNoNumberingSeries));
        }

        // The document uid is drawn first so every movement can name it as its source.
        var documentUid = ids.NewId();
        var movements = new List<StockMovementRequest>();
        var lines = new List<DocumentLine>();
        var serialMoves = new List<SerialMove>();
        // One entry per ZeroOut line. ConfirmPins compares these figures again inside the write.
        var pins = new List<PinnedPosition>();
        // Lines are checked in request order; the first failing line returns its zero-based index,
        // and everything gathered so far is dropped.
        for (var index = 0; index < request.Lines.Count; index++)
        {
            var line = request.Lines[index];
            if (products.Find(line.ProductUid) is not { } product)
            {
                return Refuse(AdjustmentVerdict.RefusedUnknownProduct, index);
            }

            // Quantities are compared and stored in the product's base unit.
            var delta = line.Delta.ToBase();
            if (line.ZeroOut)
            {
                // A pooled write-off takes the pool to exactly zero: the delta is what is held now,
                // pinned so the write refuses if the pool moved meanwhile.
                var (total, inBatch) = reads.Read(connection => HeldWithin(connection, line.ProductUid, request.LocationUid, line.BatchUid));
                pins.Add(new PinnedPosition(index, line.ProductUid, line.BatchUid, total, inBatch));
                // Example: with no batch and 3.5 units held the delta becomes -3_500_000 scaled
                // units. With a batch, only the lot's figure is written off, but the total is
                // still pinned.
                delta = Quantity.FromScaledUnits(-(line.BatchUid is null ? total : inBatch), product.BaseUnit);
            }

            // A zero delta is refused, including a ZeroOut whose pool is already empty.
            if (delta.IsZero)
            {
                return Refuse(AdjustmentVerdict.RefusedNothingToMove, index);
            }

            // Products tracked by consignment need a named batch on every line.
            if (product.TracksConsignments && line.BatchUid is null)
            {
                return Refuse(AdjustmentVerdict.RefusedBatchRequired, index);
            }

            // The batch must exist and belong to this line's product; a batch of another product
            // counts as unknown.
            if (line.BatchUid is { } batchUid && !reads.Read(connection => BatchOf(connection, batchUid, line.ProductUid)))
            {
                return Refuse(AdjustmentVerdict.RefusedUnknownBatch, index);
            }

            // Movements carry a positive magnitude and a direction, while document lines keep the
            // signed delta.
            var direction = delta.IsNegative ? MovementDirection.Decrease : MovementDirection.Increase;
            var magnitude = delta.IsNegative ? -delta : delta;
            // A null serial list is treated as empty.
            var named = line.SerialUids ?? [];
            // A line that names serials is handled as serialised even when the product does not
            // track serials.
            if (product.SerialTracked || named.Count > 0)
            {
                // Units come in through intake, which records who they are; an adjustment only
                // takes named units out.
                if (!delta.IsNegative)
                {
                    return Refuse(AdjustmentVerdict.RefusedSerialIncrease, index);
                }

                // Each named unit is exactly one base unit (1_000_000 scaled), so three serials
                // need a delta of -3 base units. A fractional delta never matches.
                if (named.Count * 1_000_000L != magnitude.ScaledUnits)
                {
                    return Refuse(AdjustmentVerdict.RefusedSerialRequired, index);
                }

                foreach (var serialUid in named)
                {
                    var unit = serials.Find(serialUid);
                    // Each unit must exist, belong to the line's product, be InStock or ToCheck,
                    // and sit at the request's location.
                    if (unit is null || unit.ProductUid != line.ProductUid || unit.State is not (SerialState.InStock or SerialState.ToCheck)
                        || unit.LocationUid != request.LocationUid)
                    {
                        return Refuse(AdjustmentVerdict.RefusedSerialNotInStockHere, index);
                    }

                    // Each serial becomes its own one-unit decrease and its own document line, so
                    // one request line can fan out into several lines sharing its RequestLine
                    // index.
                    var one = Quantity.FromScaledUnits(1_000_000L, product.BaseUnit);
                    movements.Add(new StockMovementRequest(
                        line.ProductUid, request.LocationUid, one, MovementDirection.Decrease, request.Reason,
                        StockSourceType.Adjustment, documentUid, BatchUid: line.BatchUid, SerialUid: serialUid));
                    // Line numbers are 1-based and run across the whole document, counting
                    // fanned-out serial lines.
                    lines.Add(new DocumentLine(ids.NewId(), lines.Count + 1, index, line.ProductUid, -one, line.BatchUid, serialUid));
                    // The move points at the zero-based index of the line just added;
                    // RecheckWithin uses that index to find the line's product and request index.
                    serialMoves.Add(new SerialMove(lines.Count - 1, serialUid, SerialState.WrittenOff, request.LocationUid));
                }

                // A serialised line writes only its per-unit movements, never a pooled movement.
                continue;
            }

            // Only an increase passes the line's unit cost, as FallbackUnitCost; a decrease passes
            // none.
            movements.Add(new StockMovementRequest(
                line.ProductUid, request.LocationUid, magnitude, direction, request.Reason,
                StockSourceType.Adjustment, documentUid,
                FallbackUnitCost: direction == MovementDirection.Increase ? line.UnitCost : null,
                BatchUid: line.BatchUid));
            // Plain lines carry no serial and no unit cost.
            lines.Add(new DocumentLine(ids.NewId(), lines.Count + 1, index, line.ProductUid, delta, line.BatchUid, null));
        }

        // The stored request has its note normalised to an empty string when none was given.
        return PrepareOutcome.Ready(new PreparedAdjustment(
            documentUid, request with { Note = request.Note ?? string.Empty }, numbering, movements, lines, serialMoves, pins));

        // Refusals record the zero-based request line index.
        static PrepareOutcome Refuse(AdjustmentVerdict verdict, int line) =>
            PrepareOutcome.Refused(new AdjustmentOutcome(verdict, RefusedLine: line));
    }

    // What a product holds at a location now, in all and in one lot.
    private static (long Total, long InBatch) HeldWithin(
        DatastoreConnection connection, Guid productUid, Guid locationUid, Guid? batchUid)
    {
        // Both figures are in millionths of a base unit: the product's total from stock_position
        // and the lot's share from batch_position. With no batch, the lot figure is 0.
        var total = DistributionReads.FirstOrZero(CatalogRead.Many(connection,
            "SELECT total_qty_e6 FROM stock_position WHERE product_uid = ?1 AND location_uid = ?2;",
            statement => { SecurityRowStamp.BindUid(statement, 1, productUid); SecurityRowStamp.BindUid(statement, 2, locationUid); },
            statement => raw.sqlite3_column_int64(statement, 0)));
        var inBatch = batchUid is { } lot
            ? DistributionReads.FirstOrZero(CatalogRead.Many(connection,
                "SELECT qty_e6 FROM batch_position WHERE batch_uid = ?1 AND location_uid = ?2;",
                statement => { SecurityRowStamp.BindUid(statement, 1, lot); SecurityRowStamp.BindUid(statement, 2, locationUid); },
                statement => raw.sqlite3_column_int64(statement, 0)))
            : 0L;
        return (total, inBatch);
    }

    /// <summary>
    /// True only when a batch with this uid exists for this product.
    /// </summary>
    private static bool BatchOf(DatastoreConnection connection, Guid batchUid, Guid productUid) =>
        CatalogRead.Count(connection, "SELECT count(*) FROM batch WHERE uid = ?1 AND product_uid = ?2;",
            statement => { SecurityRowStamp.BindUid(statement, 1, batchUid); SecurityRowStamp.BindUid(statement, 2, productUid); }) > 0;

    /// <summary>The stock adjustment series for this branch, built; null when none is usable.</summary>
    private (NumberingSeriesDefinition Definition, NumberingSeries Series)? ResolveSeries()
    {
        // Resolved at branch level with no register. A definition that fails TryBuild is treated
        // like no definition, and its error is dropped.
        var definition = NumberingSeriesResolver.Resolve(series, NumberedDocumentType.StockAdjustment, branchUid, registerUid: null);
        return definition is not null && definition.TryBuild(out var built, out _) ? (definition, built) : null;
    }

    /// <summary>The document recorded under a client key, answered as a replay; null when none.</summary>
    internal AdjustmentOutcome? Replay(Guid clientKey) =>
        reads.Read(connection => CatalogRead.One(connection,
            """
            SELECT d.uid, coalesce(d.document_number, ''),
                   (SELECT count(*) FROM adjustment_line l WHERE l.document_uid = d.uid)
            FROM adjustment_document d WHERE d.client_key = ?1 LIMIT 1;
            """,
            statement => raw.sqlite3_bind_text(statement, 1, ClientKeyText(clientKey)),
            statement => (AdjustmentOutcome?)new AdjustmentOutcome(
                AdjustmentVerdict.Applied,
                InventoryRead.Uid(statement, 0),
                raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
                raw.sqlite3_column_int(statement, 2),
                -1,
                true)));

    /// <summary>
    /// Client keys are stored and looked up as 32 hex digits without hyphens. Replay and
    /// DocumentRow both use this text, so a written key and its lookup agree. A replay answers
    /// Applied and marked replayed, with request line -1, the stored number (empty when null) and
    /// the count of its lines.
    /// </summary>
    private static string ClientKeyText(Guid clientKey) => clientKey.ToString("N");

    /// <summary>The serialised units a document's lines name, in line order.</summary>
    private IReadOnlyList<Guid> UnitsOf(Guid documentUid) =>
        reads.Read(connection => CatalogRead.Many(connection,
            "SELECT serial_uid FROM adjustment_line WHERE document_uid = ?1 AND serial_uid IS NOT NULL ORDER BY line_no;",
            statement => SecurityRowStamp.BindUid(statement, 1, documentUid),
            statement => InventoryRead.Uid(statement, 0)));

    /// <summary>
    /// Inside the write: every serialised unit a document moves is still where its move starts,
    /// and a reversal's target has not been reversed by another writer meanwhile.
    /// </summary>
    private void RecheckWithin(
        DatastoreConnection connection, Guid locationUid, List<DocumentLine> lines, List<SerialMove> serialRows, Guid? reversesUid)
    {
        // A target counts as reversed when any document names it in reverses_uid. The refusal
        // names line -1 because no line is at fault.
        if (reversesUid is { } reversed
            && CatalogRead.Count(connection, "SELECT count(*) FROM adjustment_document WHERE reverses_uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, reversed)) > 0)
        {
            throw new AdjustmentRefusal(AdjustmentVerdict.RefusedAlreadyReversed, -1);
        }

        // A null list of serial moves is treated as empty.
        foreach (var move in serialRows ?? [])
        {
            // A unit leaving stock must be in stock or to be checked here; a unit coming back must have left.
            var current = units.StateWithin(connection, move.SerialUid);
            // Any target state other than InStock means the unit is leaving. A WrittenOff move
            // from PrepareApply leaves; a move back to InStock returns.
            var leaving = move.State != SerialState.InStock;
            // A leaving unit must still be InStock or ToCheck at this location. A returning unit
            // must not be in a held state, whatever its location. A unit without a current row
            // fails either way.
            var inPlace = current is { } now && (leaving
                ? now.State is (SerialState.InStock or SerialState.ToCheck) && now.LocationUid == locationUid
                : !SerialStateRules.IsHeld(now.State));
            // The refusal names the request line of the document line that the move belongs to.
            if (!inPlace || ProductMovedOn(connection, move.SerialUid, lines[move.Line].ProductUid))
            {
                throw new AdjustmentRefusal(AdjustmentVerdict.RefusedStockMoved, lines[move.Line].RequestLine);
            }
        }
    }

    /// <summary>Inside the write: each pooled write-off's pool still holds what it was read at.</summary>
    private static void ConfirmPins(DatastoreConnection connection, Guid locationUid, IReadOnlyList<PinnedPosition>? pins)
    {
        // A null pin list is treated as empty.
        foreach (var pin in pins ?? [])
        {
            var (total, inBatch) = HeldWithin(connection, pin.ProductUid, locationUid, pin.BatchUid);
            // Both figures must match, so a movement in another lot of the same product at this
            // location also refuses a pinned batch write-off.
            if (total != pin.TotalScaled || inBatch != pin.BatchScaled)
            {
                throw new AdjustmentRefusal(AdjustmentVerdict.RefusedStockMoved, pin.RequestLine);
            }
        }
    }

    /// <summary>
    /// Builds the document's header insert as a row that the commit executes inside its own write.
    /// Parameters 1 to 18 follow the column list in order.
    /// </summary>
    private FinalisationRow DocumentRow(
        Guid documentUid, NumberAllocation allocation, Guid seriesUid, Guid actorUid, NewAdjustment request,
        StockMovementInstant instant, Guid operationUid) =>
        new(
            """
            INSERT INTO adjustment_document (
              uid, document_number, series_uid, business_number, branch_uid, location_uid, reason, note,
              user_uid, approver_uid, reverses_uid, occurred_at_utc, business_day, sys_clock_utc,
              time_confidence, device_ordinal, client_key, operation_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18);
            """,
            statement =>
            {
                BindUid(statement, 1, documentUid);
                raw.sqlite3_bind_text(statement, 2, allocation.DocumentNumber);
                BindUid(statement, 3, seriesUid);
                raw.sqlite3_bind_int64(statement, 4, allocation.Number);
                BindUid(statement, 5, branchUid);
                BindUid(statement, 6, request.LocationUid);
                raw.sqlite3_bind_int(statement, 7, (int)request.Reason);
                raw.sqlite3_bind_text(statement, 8, request.Note ?? string.Empty);
                BindUid(statement, 9, actorUid);
                // Guid.Empty is bound as NULL, like an absent uid.
                BindOptionalUid(statement, 10, request.ApprovedBy);
                BindOptionalUid(statement, 11, request.ReversesUid);
                // Instants are stored as microseconds and the business day as its day number.
                raw.sqlite3_bind_int64(statement, 12, SecurityRowStamp.ToMicroseconds(instant.OccurredAtUtc));
                raw.sqlite3_bind_int(statement, 13, instant.BusinessDay.DayNumber);
                raw.sqlite3_bind_int64(statement, 14, SecurityRowStamp.ToMicroseconds(instant.Timestamps.SystemClockUtc));
                raw.sqlite3_bind_int(statement, 15, (int)instant.Timestamps.Confidence);
                raw.sqlite3_bind_int(statement, 16, deviceOrdinal);
                // Absent and empty keys both store NULL, so keyless documents never match a
                // replay.
                if (request.ClientKey is { } key && key != Guid.Empty)
                {
                    raw.sqlite3_bind_text(statement, 17, ClientKeyText(key));
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 17);
                }

                // Ties the document to the journal operation it was written under.
                BindUid(statement, 18, operationUid);
            });

    /// <summary>
    /// Builds one line insert for the same write as its document row.
    /// </summary>
    private static FinalisationRow LineRow(Guid documentUid, DocumentLine line) =>
        new(
            """
            INSERT INTO adjustment_line (
              uid, document_uid, line_no, product_uid, batch_uid, serial_uid, quantity_delta_e6, unit_cost_e4)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8);
            """,
            statement =>
            {
                BindUid(statement, 1, line.Uid);
                BindUid(statement, 2, documentUid);
                raw.sqlite3_bind_int(statement, 3, line.LineNo);
                BindUid(statement, 4, line.ProductUid);
                BindOptionalUid(statement, 5, line.BatchUid);
                BindOptionalUid(statement, 6, line.SerialUid);
                // The signed delta is stored in millionths of a base unit; a decrease is negative.
                raw.sqlite3_bind_int64(statement, 7, line.Delta.ToBase().ScaledUnits);
                // Unit cost is stored in ten-thousandths, or NULL when the line carries none, as
                // plain PrepareApply lines do.
                BindOptionalLong(statement, 8, line.UnitCost?.ScaledUnits);
            });

    /// <summary>Commits one document laid out by its caller, with an intake plan's units and the
    /// caller's rows inside the same write.</summary>
    private async Task<AdjustmentOutcome> CommitAsync(
        Guid actorUid,
        Guid? registerUid,
        Guid documentUid,
        NewAdjustment request,
        (NumberingSeriesDefinition Definition, NumberingSeries Series) numbering,
        List<StockMovementRequest> movements,
        List<DocumentLine> lines,
        SerialIntakePlan? intake,
        Func<DatastoreConnection, AdjustmentCommitted, IReadOnlyList<FinalisationRow>>? within,
        CancellationToken cancellationToken)
    {
        // Caller-built documents carry an empty serial-move list and no pins. The caller's own
        // in-write callback does the checking instead.
        var document = new PreparedAdjustment(documentUid, request, numbering, movements, lines, []);
        // The batch callback is adapted to hand the caller its single committed document. The
        // intake plan is passed straight through.
        var committed = await CommitManyAsync(
            actorUid, registerUid, [document], before: null,
            after: within is null ? null! : (connection, done) => within(connection, done[0]),
            stock.TakeInstant(), cancellationToken, intake).ConfigureAwait(false);
        // Refusals map to the same outcome shape as in CommitOneAsync.
        return committed.Refused is { } verdict
            ? new AdjustmentOutcome(verdict, default, string.Empty, 0, committed.Line, false, committed.Available)
            : committed.Outcomes[0];
    }

    /// <summary>The unit cost a product is carried at here: its average on hand, else its default
    /// purchase cost; null when neither is known.</summary>
    private Money? ValuedCostOf(Guid productUid, Guid locationUid, StockedProduct product)
    {
        // Missing position columns read as 0 through coalesce.
        var (value, quantity) = reads.Read(connection => CatalogRead.One(connection,
            "SELECT coalesce(total_value_e4, 0), coalesce(total_qty_e6, 0) FROM stock_position WHERE product_uid = ?1 AND location_uid = ?2;",
            statement => { SecurityRowStamp.BindUid(statement, 1, productUid); SecurityRowStamp.BindUid(statement, 2, locationUid); },
            statement => (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int64(statement, 1))));
        // Example: value 250_000 (25.0000) over quantity 2_000_000 (2 units) gives 250_000 *
        // 1_000_000 / 2_000_000 = 125_000, which is 12.5 per unit. Int128 keeps the product from
        // overflowing, and the division truncates.
        if (quantity > 0 && value > 0)
        {
            // The value is in ten-thousandths and the quantity in millionths of a base unit.
            return Money.FromScaledUnits((long)((Int128)value * 1_000_000 / quantity), currency);
        }

        // A zero or negative value or quantity falls back to the product's default purchase cost,
        // which may itself be null.
        return product.DefaultPurchaseCostPerBaseUnit;
    }

    // Ledger legs of variant changes recorded before variant changes had documents of their own.
    private const string EarlierSplitSources = """
        SELECT DISTINCT l.source_uid FROM stock_ledger l
         WHERE l.reason = ?1 AND l.source_type = ?2 AND l.source_uid IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM adjustment_document d WHERE d.uid = l.source_uid)
         ORDER BY l.source_uid;
        """;

    /// <summary>Publishes one earlier split as the adjustment document it never had, under the
    /// source's own uid, and queues it for replication; returns its number.</summary>
    private string WriteEarlierSplitDocument(
        DatastoreConnection connection,
        (NumberingSeriesDefinition Definition, NumberingSeries Series) numbering,
        Guid source,
        OpenOperation operation)
    {
        // Every variant-change ledger row of the source, ordered by time then uid, becomes one
        // line. A missing user reads as Guid.Empty, which is later bound as NULL. A missing system
        // clock falls back to the occurrence time, and a missing confidence to 0.
        var legs = CatalogRead.Many(connection,
            """
            SELECT product_uid, location_uid, qty_delta_e6, user_uid, business_day, occurred_at_utc,
                   coalesce(sys_clock_utc, occurred_at_utc), coalesce(time_confidence, 0)
              FROM stock_ledger WHERE source_uid = ?1 AND reason = ?2 ORDER BY occurred_at_utc, uid;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, source);
                raw.sqlite3_bind_int(statement, 2, (int)MovementReason.VariantChange);
            },
            statement => new EarlierLeg(
                InventoryRead.Uid(statement, 0),
                InventoryRead.Uid(statement, 1),
                raw.sqlite3_column_int64(statement, 2),
                InventoryRead.OptionalUid(statement, 3) ?? Guid.Empty,
                raw.sqlite3_column_int(statement, 4),
                raw.sqlite3_column_int64(statement, 5),
                raw.sqlite3_column_int64(statement, 6),
                raw.sqlite3_column_int(statement, 7)));
        // Sources come from EarlierSplitSources, which found at least one ledger row for each. The
        // header takes its location, user and times from the earliest leg.
        var first = legs[0];
        var occurredAt = SecurityRowStamp.FromMicroseconds(first.OccurredAtMicroseconds);
        // The counter store works on the same connection, so the number is taken inside the
        // enclosing transaction and is dated by the first leg's occurrence.
        var allocation = new NumberingAllocator(new SqliteNumberingCounterStore(connection, deviceOrdinal))
            .Allocate(numbering.Series, occurredAt, calendar);
        // The header is written under the source's own uid, with an empty note and no client key,
        // approver or reversal.
        SecurityRowStamp.Execute(connection,
            """
            INSERT INTO adjustment_document (
              uid, document_number, series_uid, business_number, branch_uid, location_uid, reason, note,
              user_uid, occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal,
              operation_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, '', ?8, ?9, ?10, ?11, ?12, ?13, ?14);
            """,
            statement =>
            {
                BindUid(statement, 1, source);
                raw.sqlite3_bind_text(statement, 2, allocation.DocumentNumber);
                BindUid(statement, 3, numbering.Definition.Uid);
                raw.sqlite3_bind_int64(statement, 4, allocation.Number);
                BindUid(statement, 5, branchUid);
                BindUid(statement, 6, first.LocationUid);
                raw.sqlite3_bind_int(statement, 7, (int)MovementReason.VariantChange);
                BindOptionalUid(statement, 8, first.UserUid);
                raw.sqlite3_bind_int64(statement, 9, first.OccurredAtMicroseconds);
                raw.sqlite3_bind_int(statement, 10, first.BusinessDay);
                raw.sqlite3_bind_int64(statement, 11, first.SystemClockMicroseconds);
                raw.sqlite3_bind_int(statement, 12, first.TimeConfidence);
                raw.sqlite3_bind_int(statement, 13, deviceOrdinal);
                BindUid(statement, 14, operation.Key.Value);
            });
        // Lines are numbered from 1 in leg order and carry only product and signed delta, with no
        // batch, serial or cost.
        for (var index = 0; index < legs.Count; index++)
        {
            var leg = legs[index];
            var lineNo = index + 1;
            SecurityRowStamp.Execute(connection,
                """
                INSERT INTO adjustment_line (uid, document_uid, line_no, product_uid, quantity_delta_e6)
                VALUES (?1, ?2, ?3, ?4, ?5);
                """,
                statement =>
                {
                    BindUid(statement, 1, ids.NewId());
                    BindUid(statement, 2, source);
                    raw.sqlite3_bind_int(statement, 3, lineNo);
                    BindUid(statement, 4, leg.ProductUid);
                    raw.sqlite3_bind_int64(statement, 5, leg.DeltaE6);
                });
        }

        // Queued for replication on the same connection, under the operation opened for this
        // source.
        StockDocumentReplication.QueueAdjustment(connection, oplog, ids, operation, source, occurredAt, deviceOrdinal);
        // The number is collected for the caller's result.
        return allocation.DocumentNumber;
    }

    /// <summary>
    /// Returns null for a SQL NULL column rather than 0, so an unknown cost stays distinguishable
    /// from a zero cost.
    /// </summary>
    private static long? NullableInt64(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int64(statement, index);

    /// <summary>Everything a unit's move to another variant is judged on: the unit, the product it
    /// is now, and the product it would become.</summary>
    private static VariantMoveFacts ReadVariantFacts(DatastoreConnection connection, Guid serialUid, Guid variantUid)
    {
        // The LEFT JOIN keeps a unit whose product row is missing; its product facts then read as
        // null or 0.
        var unit = CatalogRead.One(connection,
            """
            SELECT s.product_uid, coalesce(s.state, 0), s.location_uid, s.cost_e4, p.parent_uid,
                   coalesce(p.serial_capture_mode, 0), coalesce(p.device_type, 0), coalesce(p.state, 0)
              FROM serial s LEFT JOIN product p ON p.uid = s.product_uid WHERE s.uid = ?1;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, serialUid),
            statement => (VariantMoveFacts?)new VariantMoveFacts(
                true,
                InventoryRead.Uid(statement, 0),
                (SerialState)raw.sqlite3_column_int(statement, 1),
                InventoryRead.OptionalUid(statement, 2),
                NullableInt64(statement, 3),
                InventoryRead.OptionalUid(statement, 4),
                raw.sqlite3_column_int(statement, 5),
                raw.sqlite3_column_int(statement, 6),
                raw.sqlite3_column_int(statement, 7),
                false, null, 0, 0, 0));
        // An unknown unit yields UnitExists false with empty facts, which JudgeVariantMove refuses
        // first.
        if (unit is not { } facts)
        {
            return new VariantMoveFacts(false, Guid.Empty, default, null, null, null, 0, 0, 0, false, null, 0, 0, 0);
        }

        // The target product's facts are read separately.
        var target = CatalogRead.One(connection,
            "SELECT parent_uid, coalesce(serial_capture_mode, 0), coalesce(device_type, 0), coalesce(state, 0) FROM product WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, variantUid),
            statement => ((Guid? Parent, int Capture, int DeviceType, int State)?)(
                InventoryRead.OptionalUid(statement, 0), raw.sqlite3_column_int(statement, 1),
                raw.sqlite3_column_int(statement, 2), raw.sqlite3_column_int(statement, 3)));
        // A missing target leaves ToExists false from the first read.
        return target is { } to
            ? facts with { ToExists = true, ToParent = to.Parent, ToCapture = to.Capture, ToDeviceType = to.DeviceType, ToState = to.State }
            : facts;
    }

    /// <summary>Why a unit may not take <paramref name="variantUid"/>'s identity; null when it may.</summary>
    private static DeviceVariantVerdict? JudgeVariantMove(VariantMoveFacts facts, Guid variantUid)
    {
        // Gates run in order and the first failure is returned: existence, held, location, cost,
        // same variant, sibling, device, live.
        if (!facts.UnitExists)
        {
            return DeviceVariantVerdict.UnknownSerial;
        }

        // Only InStock passes; a unit to be checked is refused here.
        if (facts.State != SerialState.InStock)
        {
            return DeviceVariantVerdict.UnitNotHeld;
        }

        if (facts.LocationUid is null)
        {
            return DeviceVariantVerdict.UnitHasNoLocation;
        }

        if (facts.CostE4 is null)
        {
            return DeviceVariantVerdict.UnitCostUnknown;
        }

        // Moving a unit onto the product it already is gives SameVariant.
        if (facts.ProductUid == variantUid)
        {
            return DeviceVariantVerdict.SameVariant;
        }

        // The family is the unit's main product: its product's parent, or the product itself when
        // the unit still sits on the main product.
        var family = facts.FromParent ?? facts.ProductUid;
        // Example: a unit on main product P with no parent may move to any variant whose parent is
        // P; a unit on variant V1 of P may move to V2 under P. Moving back to P itself fails,
        // because P's parent is not P.
        if (!facts.ToExists || facts.ToParent != family)
        {
            return DeviceVariantVerdict.NotASibling;
        }

        // A device type of 0 marks a target that is not a device.
        if (facts.ToDeviceType == 0)
        {
            return DeviceVariantVerdict.TargetNotADevice;
        }

        // Live products carry state 1; any other state is archived.
        return facts.ToState != 1 ? DeviceVariantVerdict.TargetArchived : null;
    }

    /// <summary>
    /// Gives one in-stock unit another variant's identity: out of the product it is now, into the
    /// variant, at its own cost, as one adjustment document.
    /// </summary>
    public async Task<DeviceVariantWrite> MoveToVariantAsync(
        Guid actorUid, Guid? registerUid, DeviceVariantMove move, CancellationToken cancellationToken = default)
    {
        // A client key is required here, unlike in ApplyAsync, so every variant move can be
        // replayed.
        ArgumentNullException.ThrowIfNull(move);
        if (move.ClientKey == Guid.Empty)
        {
            return new DeviceVariantWrite(DeviceVariantVerdict.ClientKeyRequired);
        }

        if ((move.Note ?? string.Empty).Length > NoteLimit)
        {
            return new DeviceVariantWrite(DeviceVariantVerdict.NoteTooLong);
        }

        // Replay runs before any unit read; a replayed answer omits the product the unit came
        // from.
        if (Replay(move.ClientKey) is { } replayed)
        {
            return new DeviceVariantWrite(DeviceVariantVerdict.Changed, replayed.DocumentUid, replayed.DocumentNumber, true,
                ToProductUid: move.ToProductUid);
        }

        // Facts are read outside the write and compared again inside it.
        var facts = reads.Read(connection => ReadVariantFacts(connection, move.SerialUid, move.ToProductUid));
        if (JudgeVariantMove(facts, move.ToProductUid) is { } refusal)
        {
            return new DeviceVariantWrite(refusal);
        }

        if (ResolveSeries() is not { } numbering)
        {
            return new DeviceVariantWrite(DeviceVariantVerdict.NoNumberingSeries);
        }

        // Both products must be found by the stocked product query; a failure is reported as
        // NotASibling.
        if (products.Find(facts.ProductUid) is not { } from || products.Find(move.ToProductUid) is not { } to)
        {
            return new DeviceVariantWrite(DeviceVariantVerdict.NotASibling);
        }

        // JudgeVariantMove has already refused a missing location or cost, so both values are
        // present here.
        var location = facts.LocationUid!.Value;
        var cost = Money.FromScaledUnits(facts.CostE4!.Value, currency);
        var documentUid = ids.NewId();
        // Each leg is one base unit in its own product's base unit.
        var outOne = Quantity.FromScaledUnits(1_000_000L, from.BaseUnit);
        var inOne = Quantity.FromScaledUnits(1_000_000L, to.BaseUnit);
        // Both legs use the unit's own cost, so the same value leaves the current product and
        // enters the variant.
        List<StockMovementRequest> movements =
        [
            new(facts.ProductUid, location, outOne, MovementDirection.Decrease, MovementReason.VariantChange,
                StockSourceType.Adjustment, documentUid, cost, SerialUid: move.SerialUid),
            new(move.ToProductUid, location, inOne, MovementDirection.Increase, MovementReason.VariantChange,
                StockSourceType.Adjustment, documentUid, cost, SerialUid: move.SerialUid),
        ];
        List<DocumentLine> lines =
        [
            new(ids.NewId(), 1, 0, facts.ProductUid, -outOne, null, move.SerialUid, cost),
            new(ids.NewId(), 2, 0, move.ToProductUid, inOne, null, move.SerialUid, cost),
        ];
        // The request carries location, reason, note and client key into the document row.
        var request = new NewAdjustment(location, MovementReason.VariantChange, move.Note ?? string.Empty,
            [new AdjustmentLineRequest(facts.ProductUid, -outOne, null, [move.SerialUid]),
             new AdjustmentLineRequest(move.ToProductUid, inOne, null, [move.SerialUid])],
            ClientKey: move.ClientKey);
        var outcome = await CommitAsync(actorUid, registerUid, documentUid, request, numbering, movements, lines, null,
            (connection, _) =>
            {
                // The unit must still be the product and place it was judged at.
                var now = ReadVariantFacts(connection, move.SerialUid, move.ToProductUid);
                if (now.ProductUid != facts.ProductUid || now.State != SerialState.InStock || now.LocationUid != location)
                {
                    // A unit that changed product, state or location since it was judged refuses
                    // the whole write.
                    throw new AdjustmentRefusal(AdjustmentVerdict.RefusedStockMoved, 0);
                }

                // Changing the unit's product is written in the same transaction as the ledger
                // legs.
                return [UnitProductRow(move.SerialUid, facts.ProductUid, move.ToProductUid)];
            },
            cancellationToken).ConfigureAwait(false);
        // Any outcome that is not applied, including a meanwhile move, is reported as UnitNotHeld.
        return outcome.Applied
            ? new DeviceVariantWrite(DeviceVariantVerdict.Changed, outcome.DocumentUid, outcome.DocumentNumber, outcome.Replayed,
                facts.ProductUid, move.ToProductUid)
            : new DeviceVariantWrite(DeviceVariantVerdict.UnitNotHeld);
    }

    /// <summary>
    /// Corrects what one in-stock unit cost: out at the cost it carried, back in at the corrected
    /// cost, as one adjustment document, with the unit's recorded cost moved in the same write.
    /// </summary>
    public async Task<DeviceCostWrite> CorrectCostAsync(
        Guid actorUid, Guid? registerUid, DeviceCostCorrection correction, CancellationToken cancellationToken = default)
    {
        // Every check up to the replay uses only the request, so bad input is refused without
        // reading the store.
        ArgumentNullException.ThrowIfNull(correction);
        if (correction.ClientKey == Guid.Empty)
        {
            return new DeviceCostWrite(DeviceCostVerdict.ClientKeyRequired);
        }

        // The reason is trimmed and stored as the document's note; a reason of only whitespace is
        // refused.
        var reason = (correction.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return new DeviceCostWrite(DeviceCostVerdict.ReasonRequired);
        }

        if (reason.Length > NoteLimit)
        {
            return new DeviceCostWrite(DeviceCostVerdict.ReasonTooLong);
        }

        // The new cost must be in the service's currency.
        if (correction.NewCost.Currency != currency)
        {
            return new DeviceCostWrite(DeviceCostVerdict.WrongCurrency);
        }

        // A cost of zero is allowed; only negative costs are refused.
        if (correction.NewCost.ScaledUnits < 0)
        {
            return new DeviceCostWrite(DeviceCostVerdict.CostNegative);
        }

        // A replayed answer carries the new cost but no cost before.
        if (Replay(correction.ClientKey) is { } replayed)
        {
            return new DeviceCostWrite(DeviceCostVerdict.Corrected, replayed.DocumentUid, replayed.DocumentNumber, true,
                CostAfter: correction.NewCost);
        }

        var unit = serials.Find(correction.SerialUid);
        if (unit is null)
        {
            return new DeviceCostWrite(DeviceCostVerdict.UnknownSerial);
        }

        // Only InStock units can be corrected.
        if (unit.State != SerialState.InStock)
        {
            return new DeviceCostWrite(DeviceCostVerdict.UnitNotHeld);
        }

        if (unit.LocationUid is not { } location)
        {
            return new DeviceCostWrite(DeviceCostVerdict.UnitHasNoLocation);
        }

        if (unit.Cost is not { } before)
        {
            return new DeviceCostWrite(DeviceCostVerdict.UnitCostUnknown);
        }

        // An unchanged cost answers NoChange and writes nothing.
        if (before == correction.NewCost)
        {
            return new DeviceCostWrite(DeviceCostVerdict.NoChange, CostBefore: before, CostAfter: before);
        }

        // A missing product is also reported as NoNumberingSeries.
        if (ResolveSeries() is not { } numbering || products.Find(unit.ProductUid) is not { } product)
        {
            return new DeviceCostWrite(DeviceCostVerdict.NoNumberingSeries);
        }

        var documentUid = ids.NewId();
        var one = Quantity.FromScaledUnits(1_000_000L, product.BaseUnit);
        // Example: before 1_000_000 (100.0000), new 1_200_000 gives -1 at 1_000_000 and +1 at
        // 1_200_000. The quantity nets to zero and the value rises by 200_000.
        List<StockMovementRequest> movements =
        [
            new(unit.ProductUid, location, one, MovementDirection.Decrease, MovementReason.CostCorrection,
                StockSourceType.Adjustment, documentUid, before, SerialUid: unit.Uid),
            new(unit.ProductUid, location, one, MovementDirection.Increase, MovementReason.CostCorrection,
                StockSourceType.Adjustment, documentUid, correction.NewCost, SerialUid: unit.Uid),
        ];
        List<DocumentLine> lines =
        [
            new(ids.NewId(), 1, 0, unit.ProductUid, -one, null, unit.Uid, before),
            new(ids.NewId(), 2, 0, unit.ProductUid, one, null, unit.Uid, correction.NewCost),
        ];
        var request = new NewAdjustment(location, MovementReason.CostCorrection, reason,
            [new AdjustmentLineRequest(unit.ProductUid, -one, null, [unit.Uid]),
             new AdjustmentLineRequest(unit.ProductUid, one, null, [unit.Uid])],
            ClientKey: correction.ClientKey);
        // Set by the in-write callback, so its own stale-cost refusal can be told apart from other
        // refusals.
        var changed = false;
        var outcome = await CommitAsync(actorUid, registerUid, documentUid, request, numbering, movements, lines, null,
            (connection, _) =>
            {
                // The cost shown to the person is the one corrected from; a cost that moved
                // meanwhile refuses the write.
                var now = CatalogRead.One(connection, "SELECT cost_e4 FROM serial WHERE uid = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, unit.Uid),
                    statement => NullableInt64(statement, 0));
                // Compares scaled units; a cost that became NULL also refuses.
                if (now != before.ScaledUnits)
                {
                    changed = true;
                    throw new AdjustmentRefusal(AdjustmentVerdict.RefusedStockMoved, 0);
                }

                // The serial's stored cost is updated in the same write as its two ledger legs.
                return
                [
                    new FinalisationRow("UPDATE serial SET cost_e4 = ?2 WHERE uid = ?1;", statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, unit.Uid);
                        raw.sqlite3_bind_int64(statement, 2, correction.NewCost.ScaledUnits);
                    }),
                ];
            },
            cancellationToken).ConfigureAwait(false);
        if (!outcome.Applied)
        {
            // The callback's own refusal answers ChangedMeanwhile; every other failure answers
            // UnitNotHeld.
            return new DeviceCostWrite(changed ? DeviceCostVerdict.ChangedMeanwhile : DeviceCostVerdict.UnitNotHeld);
        }

        return new DeviceCostWrite(DeviceCostVerdict.Corrected, outcome.DocumentUid, outcome.DocumentNumber, outcome.Replayed,
            before, correction.NewCost);
    }

    private static void BindUid(sqlite3_stmt statement, int index, Guid uid) =>
        SecurityRowStamp.BindUid(statement, index, uid);

    /// <summary>
    /// Guid.Empty is bound as NULL, like an absent uid.
    /// </summary>
    private static void BindOptionalUid(sqlite3_stmt statement, int index, Guid? uid) =>
        CatalogRead.BindNullableUid(statement, index, uid is { } value && value != Guid.Empty ? value : null);

    /// <summary>Reads everything a distribution needs: the parent's live direct
    /// variants, the plain stock held per location, the source lots and their
    /// per-location quantities, existing variant lots with the same number,
    /// and the facts of every moved unit.</summary>
    private static DistributionResolved ResolveDistribution(
        DatastoreConnection connection,
        VariantStockDistribution request,
        StockedProduct parent)
    {
        // Only direct variants of the parent in state 1 can receive stock.
        var familyVariants = new HashSet<Guid>(CatalogRead.Many(connection,
            "SELECT uid FROM product WHERE parent_uid = ?1 AND state = 1;",
            statement => SecurityRowStamp.BindUid(statement, 1, request.ParentUid),
            statement => InventoryRead.Uid(statement, 0)));

        var held = new Dictionary<Guid, long>();
        var lotHeld = new Dictionary<(Guid Source, Guid Location), long>();
        var lots = new Dictionary<Guid, SourceLot>();
        // Plain stock is read once per distinct location in the moves.
        foreach (var location in request.Moves.Select(move => move.LocationUid).Distinct())
        {
            held[location] = PlainHeld(connection, request.ParentUid, location);
        }

        // Each source batch is loaded once, and only if it belongs to the parent. Any other uid
        // stays out of Lots, which JudgeDistribution reports as LotNotFound.
        foreach (var move in request.Moves.Where(move => move.BatchUid is not null))
        {
            var source = move.BatchUid!.Value;
            if (!lots.ContainsKey(source))
            {
                var rows = CatalogRead.Many(connection,
                    """
                    SELECT batch_no, manufactured_on, expires_on, received_cost_e4, mrp_e4, supplier_uid, receipt_uid
                      FROM batch WHERE uid = ?1 AND product_uid = ?2;
                    """,
                    statement => { SecurityRowStamp.BindUid(statement, 1, source); SecurityRowStamp.BindUid(statement, 2, request.ParentUid); },
                    statement => new SourceLot(
                        SqliteStockNameDirectory.Text(statement, 0),
                        NullableInt64(statement, 1),
                        NullableInt64(statement, 2),
                        NullableInt64(statement, 3),
                        NullableInt64(statement, 4),
                        InventoryRead.OptionalUid(statement, 5),
                        InventoryRead.OptionalUid(statement, 6)));
                if (rows.Count > 0)
                {
                    lots[source] = rows[0];
                }
            }

            // Lot quantities are read once per lot and location, and only for lots that were
            // found.
            if (lots.ContainsKey(source) && !lotHeld.ContainsKey((source, move.LocationUid)))
            {
                lotHeld[(source, move.LocationUid)] = DistributionReads.FirstOrZero(CatalogRead.Many(connection,
                    "SELECT qty_e6 FROM batch_position WHERE batch_uid = ?1 AND location_uid = ?2;",
                    statement => { SecurityRowStamp.BindUid(statement, 1, source); SecurityRowStamp.BindUid(statement, 2, move.LocationUid); },
                    statement => raw.sqlite3_column_int64(statement, 0)));
            }
        }

        // A variant lot matches by variant and batch number; only the first matching row is kept.
        var variantLots = new Dictionary<(Guid Variant, string Number), (Guid Lot, long? ExpiresOn)>();
        foreach (var move in request.Moves.Where(move => move.BatchUid is not null))
        {
            if (!lots.TryGetValue(move.BatchUid!.Value, out var source) || variantLots.ContainsKey((move.VariantUid, source.Number)))
            {
                continue;
            }

            var rows = CatalogRead.Many(connection,
                "SELECT uid, expires_on FROM batch WHERE product_uid = ?1 AND batch_no = ?2;",
                statement => { SecurityRowStamp.BindUid(statement, 1, move.VariantUid); raw.sqlite3_bind_text(statement, 2, source.Number); },
                statement => (InventoryRead.Uid(statement, 0), NullableInt64(statement, 1)));
            if (rows.Count > 0)
            {
                variantLots[(move.VariantUid, source.Number)] = rows[0];
            }
        }

        // Facts are read per unit and keyed by serial; costs are recorded only for units whose
        // cost is known.
        var unitFacts = new Dictionary<Guid, VariantMoveFacts>();
        var distributedCost = new Dictionary<Guid, long>();
        foreach (var unit in request.Units)
        {
            var facts = ReadVariantFacts(connection, unit.SerialUid, unit.VariantUid);
            unitFacts[unit.SerialUid] = facts;
            if (facts.CostE4 is { } cost)
            {
                distributedCost[unit.SerialUid] = cost;
            }
        }

        // All reads use the caller's connection, so the figures come from one view of the store.
        return new DistributionResolved(familyVariants, held, lotHeld, lots, variantLots, unitFacts,
            distributedCost, parent.BaseUnit);
    }

    /// <summary>Plain stock of a product at one location: the position total
    /// minus every lot allocation there and minus the held serial rows.</summary>
    private static long PlainHeld(DatastoreConnection connection,
        Guid parentUid, Guid locationUid)
    {
        // Example: total 10_000_000, lots 4_000_000 and two held serials give 10_000_000 -
        // 4_000_000 - 2_000_000 = 4_000_000, which is 4 plain units. The result can be negative;
        // JudgeDistribution clamps it at zero.
        long totalUnits = DistributionReads.FirstOrZero(CatalogRead.Many(connection,
            "SELECT total_qty_e6 FROM stock_position WHERE product_uid = ?1 AND location_uid = ?2;",
            statement => { SecurityRowStamp.BindUid(statement, 1, parentUid); SecurityRowStamp.BindUid(statement, 2, locationUid); },
            statement => raw.sqlite3_column_int64(statement, 0)));
        long inLots = DistributionReads.FirstOrZero(CatalogRead.Many(connection,
            """
            SELECT COALESCE(SUM(qty_e6), 0) FROM batch_position
             WHERE location_uid = ?2 AND batch_uid IN (SELECT uid FROM batch WHERE product_uid = ?1);
            """,
            statement => { SecurityRowStamp.BindUid(statement, 1, parentUid); SecurityRowStamp.BindUid(statement, 2, locationUid); },
            statement => raw.sqlite3_column_int64(statement, 0)));
        // The state list is built from enum values, so it is interpolated rather than bound.
        long plainSerials = DistributionReads.FirstOrZero(CatalogRead.Many(connection,
            FormattableString.Invariant(
                $"SELECT count(*) FROM serial WHERE product_uid = ?1 AND location_uid = ?2 AND state IN ({HeldSerialStates});"),
            statement => { SecurityRowStamp.BindUid(statement, 1, parentUid); SecurityRowStamp.BindUid(statement, 2, locationUid); },
            statement => raw.sqlite3_column_int64(statement, 0)));
        return totalUnits - inLots - plainSerials * 1_000_000L;
    }

    /// <summary>
    /// Returns the first failing verdict, or null when the whole distribution may be written.
    /// </summary>
    private static VariantStockDistributionWrite? JudgeDistribution(
        DistributionResolved read, VariantStockDistribution request, Dictionary<Guid, Serial> units)
    {
        // The first failing gate wins.
        foreach (var move in request.Moves)
        {
            if (!read.Variants.Contains(move.VariantUid))
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.VariantNotUnderProduct, null, null, false, move.VariantUid, null);
            }

            // A move of zero or a negative quantity is refused.
            if (move.Quantity.ToBase().ScaledUnits <= 0)
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.QuantityNotAllowed, null, null, false, move.VariantUid, null);
            }

            if (move.BatchUid is { } sourceUid)
            {
                if (!read.Lots.TryGetValue(sourceUid, out var source))
                {
                    return new VariantStockDistributionWrite(
                        VariantStockDistributionVerdict.LotNotFound, null, null, false, move.VariantUid, null);
                }

                // A variant lot with the same number but a different expiry clashes; a null expiry
                // and a set expiry differ.
                if (read.VariantLots.TryGetValue((move.VariantUid, source.Number), out var existing)
                    && existing.Item2 != source.ExpiresOn)
                {
                    return new VariantStockDistributionWrite(
                        VariantStockDistributionVerdict.LotClash, null, null, false, move.VariantUid, null);
                }
            }
        }

        // Moves are summed per location and source lot. Example: moves of 3 and 4 units from plain
        // stock where 5 are held give 7 > 5, which is refused with 5 reported as available.
        foreach (var group in request.Moves.GroupBy(move => (move.LocationUid, move.BatchUid)))
        {
            var lot = group.Sum(move => move.Quantity.ToBase().ScaledUnits);
            var held = group.Key.BatchUid is { } sourceLot
                ? read.LotHeld.GetValueOrDefault((sourceLot, group.Key.LocationUid))
                : read.PlainHeld.GetValueOrDefault(group.Key.LocationUid);
            // Held stock is clamped at zero, so a negative plain figure refuses any move and
            // reports zero available.
            if (lot > Math.Max(0, held))
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.MoreThanHeld, null, null, false, default,
                    Quantity.FromScaledUnits(Math.Max(0, held), read.BaseUnit));
            }
        }

        // Units are judged only after every quantity has passed.
        foreach (var unit in request.Units)
        {
            if (!read.Variants.Contains(unit.VariantUid))
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.VariantNotUnderProduct, null, null, false, unit.VariantUid, null);
            }

            // Both lookups rely on ResolveDistribution and the caller having an entry for every
            // unit in the request.
            var facts = read.UnitFacts[unit.SerialUid];
            // Both the fresh facts and the caller's unit must still be on the parent, so a unit
            // already moved to a variant refuses.
            if (!facts.UnitExists || facts.ProductUid != request.ParentUid || units[unit.SerialUid].ProductUid != request.ParentUid)
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.UnitNotHeld, null, null, false, unit.VariantUid, null);
            }

            DeviceVariantVerdict? planned = JudgeVariantMove(facts, unit.VariantUid);
            if (planned is { } refusal)
            {
                // Device-level refusals are mapped onto distribution verdicts. A target that is no
                // sibling becomes VariantNotUnderProduct; the unit's own cost and the target's kind
                // keep their names; any other refusal becomes UnitNotHeld.
                var verdict = refusal switch
                {
                    DeviceVariantVerdict.UnitCostUnknown => VariantStockDistributionVerdict.UnitCostUnknown,
                    DeviceVariantVerdict.TargetNotADevice => VariantStockDistributionVerdict.TargetNotADevice,
                    DeviceVariantVerdict.NotASibling or DeviceVariantVerdict.TargetArchived
                        => VariantStockDistributionVerdict.VariantNotUnderProduct,
                    _ => VariantStockDistributionVerdict.UnitNotHeld,
                };
                return new VariantStockDistributionWrite(verdict, null, null, false, unit.VariantUid, null);
            }
        }

        // Every gate passed.
        return null;
    }

    /// <summary>The variant lot a sourced move lands in: an existing variant lot
    /// with the source's number, one already planned in this run, or a new one.</summary>
    private Guid LotFor(DistributionResolved read, List<NewVariantLot> newLots, Guid sourceLot, Guid variantUid)
    {
        // Only called for lots that passed JudgeDistribution, so the source lot is present.
        var source = read.Lots[sourceLot];
        // An existing variant lot with the source's number is reused.
        if (read.VariantLots.TryGetValue((variantUid, source.Number), out var existing))
        {
            return existing.Item1;
        }

        // Numbers compare ordinally, so they must match exactly, including case.
        var planned = newLots.FirstOrDefault(lot =>
            lot.VariantUid == variantUid && string.Equals(lot.Source.Number, source.Number, StringComparison.Ordinal));
        if (planned is not null)
        {
            return planned.Uid;
        }

        // A new lot is planned and appended, so a later move of the same source to the same
        // variant reuses it.
        var created = new NewVariantLot(ids.NewId(), variantUid, source);
        newLots.Add(created);
        return created.Uid;
    }

    /// <summary>
    /// Copies the source lot's number, dates, costs, supplier and receipt onto the variant's new
    /// lot in state 1, stamped with the given seconds.
    /// </summary>
    private static FinalisationRow LotRow(NewVariantLot lot, long createdAtSeconds)
    {
        return new FinalisationRow(
            """
            INSERT INTO batch (
              uid, product_uid, batch_no, manufactured_on, expires_on,
              received_cost_e4, mrp_e4, supplier_uid, receipt_uid, state, created_at_utc)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, 1, ?10);
            """,
            statement =>
            {
                BindUid(statement, 1, lot.Uid);
                BindUid(statement, 2, lot.VariantUid);
                raw.sqlite3_bind_text(statement, 3, lot.Source.Number);
                BindOptionalLong(statement, 4, lot.Source.ManufacturedOn);
                BindOptionalLong(statement, 5, lot.Source.ExpiresOn);
                BindOptionalLong(statement, 6, lot.Source.CostE4);
                BindOptionalLong(statement, 7, lot.Source.MrpE4);
                BindOptionalUid(statement, 8, lot.Source.SupplierUid);
                BindOptionalUid(statement, 9, lot.Source.ReceiptUid);
                raw.sqlite3_bind_int64(statement, 10, createdAtSeconds);
            });
    }

    private static void BindOptionalLong(sqlite3_stmt statement, int index, long? value)
    {
        if (value is { } number)
        {
            raw.sqlite3_bind_int64(statement, index, number);
            return;
        }

        raw.sqlite3_bind_null(statement, index);
    }

    /// <summary>
    /// Backfills a document for every earlier variant split that has none, inside one transaction,
    /// and returns the numbers written.
    /// </summary>
    public async Task<EarlierVariantSplitsPublished> PublishEarlierVariantSplitsAsync(
        Guid actorUid,
        CancellationToken cancellationToken = default)
    {
        // Without a usable series nothing is read or written, and the third flag is set.
        if (ResolveSeries() is not { } numbering)
        {
            return new EarlierVariantSplitsPublished(0, Array.Empty<string>(), true);
        }

        // Sources are read before the write; Published checks each again once the write lock is
        // held.
        var sources = reads.Read(connection => CatalogRead.Many(connection, EarlierSplitSources,
            statement =>
            {
                raw.sqlite3_bind_int(statement, 1, (int)MovementReason.VariantChange);
                raw.sqlite3_bind_int(statement, 2, (int)StockSourceType.Adjustment);
            },
            statement => InventoryRead.Uid(statement, 0)));
        if (sources.Count == 0)
        {
            return new EarlierVariantSplitsPublished(0, Array.Empty<string>(), false);
        }

        var operations = new Dictionary<Guid, OpenOperation>();
        foreach (var source in sources)
        {
            // One journal operation is opened per source before the write, so each document has an
            // operation key when it is written.
            operations[source] = journal.Open(deviceOrdinal, OplogEntityKind.AdjustmentDocument, stock.Effective);
        }

        var numbers = new List<string>();
        var skipped = new Dictionary<Guid, OpenOperation>();
        try
        {
            await reads.Submit(connection =>
            {
                // BEGIN IMMEDIATE takes the write lock at once, so no other writer can publish a
                // source between its check and its insert.
                SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
                try
                {
                    foreach (var source in sources)
                    {
                        // Sources already published are skipped. This makes a rerun harmless, and
                        // their journal operations are abandoned once the batch commits.
                        if (!Published(connection, source))
                        {
                            numbers.Add(WriteEarlierSplitDocument(connection, numbering, source, operations[source]));
                        }
                        else
                        {
                            skipped[source] = operations[source];
                        }
                    }

                    SqliteCall.Execute(connection.Handle, "COMMIT;");
                }
                catch
                {
                    // Any failure rolls back every document in the run before the exception
                    // leaves.
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    throw;
                }

                return true;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Nothing committed, so every opened operation is abandoned.
            AbandonAll(operations);
            throw;
        }

        // Only skipped sources' operations are abandoned; written ones keep theirs.
        AbandonAll(skipped);

        // Reports how many documents this run wrote, with their numbers.
        return new EarlierVariantSplitsPublished(numbers.Count, numbers, false);
    }

    /// <summary>
    /// True when a document already exists under the source's uid.
    /// </summary>
    private static bool Published(DatastoreConnection connection, Guid source)
    {
        return CatalogRead.Many(connection,
            "SELECT 1 FROM adjustment_document WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, source),
            statement => raw.sqlite3_column_int(statement, 0)).Count > 0;
    }
}
