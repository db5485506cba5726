using System.Runtime.CompilerServices;
using TalroVia.Application.Catalog;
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
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The adjustment write surface: adjustments recorded directly (no document flow),
/// voids posted as compensating ledger rows, and intake registration of serialised
/// units, persisted through the same movement service as every other write so the
/// timestamps, the document rows and the journal's sync row stay one transaction.
/// </summary>
/// <remarks>
/// One instance serves the whole composition root, long-lived and shared, so it
/// carries no per-command state. Each call allocates from the shard-wide counter,
/// and a retry as a fresh request draws a fresh number.
/// </remarks>
public sealed partial class StockAdjustmentService
    : IAdjustmentWriter, IDeviceCostCorrector, IDeviceVariantWriter, IVariantStockDistributor, IEarlierVariantSplitPublisher, IWritesAuditWithinTransaction
{
    /// <summary>
    /// Validates and prepares the void of a document's ledger rows without
    /// persisting — reading them and naming the compensating rows. A document that
    /// already carries a reversal or a void is refused, and so is one whose
    /// serialised units have moved on since.
    /// </summary>
    internal PrepareOutcome PrepareVoid(AdjustmentVoidRequest request)
    {
        var rows = ledger.Read(new StockLedgerQuery(SourceUid: request.DocumentUid));
        // A document uid with no ledger rows is reported as an unknown target, and no void series
        // is resolved for it.
        if (rows.Count == 0)
        {
            return PrepareOutcome.Refused(new AdjustmentOutcome(AdjustmentVerdict.RefusedUnknownDocument, default, string.Empty, 0, -1, false, null));
        }
        // A document that is already reversed, or is itself a reversal, is refused, so no
        // document is undone twice.
        if (reads.Read(connection => CatalogRead.Count(connection,
            "SELECT count(*) FROM adjustment_document WHERE reverses_uid = ?1 OR (uid = ?1 AND reverses_uid IS NOT NULL);",
            statement => SecurityRowStamp.BindUid(statement, 1, request.DocumentUid))) > 0)
        {
            return PrepareOutcome.Refused(new AdjustmentOutcome(AdjustmentVerdict.RefusedAlreadyReversed, default, string.Empty, 0, -1, false, null));
        }

        var resolved = ResolveSeries();
        if (resolved is not { } series)
        {
            return PrepareOutcome.Refused(new AdjustmentOutcome(AdjustmentVerdict.RefusedNoNumberingSeries, default, string.Empty, 0, -1, false, null));
        }

        var document = ids.NewId();
        var movements = new List<StockMovementRequest>(rows.Count);
        var lines = new List<DocumentLine>(rows.Count);
        var serialMoves = new List<SerialMove>();
        foreach (var entry in rows)
        {
            // Negating the cost the ledger already pinned reverses the row at its
            // original value.
            movements.Add(new StockMovementRequest(
                entry.ProductUid,
                entry.LocationUid,
                entry.QuantityDelta.IsNegative ? -entry.QuantityDelta : entry.QuantityDelta,
                entry.QuantityDelta.IsNegative ? MovementDirection.Increase : MovementDirection.Decrease,
                request.Reason,
                StockSourceType.Adjustment,
                document,
                UnitCost: entry.UnitCostApplied,
                CorrectsUid: entry.Uid,
                BatchUid: entry.BatchUid,
                SerialUid: entry.SerialUid,
                // The compensating row reuses the pinned cost rather than revaluing it. The cost
                // effect is the exact negation of the original, so the row and its void net to
                // zero value.
                ExactCostEffect: -entry.CostEffect));
            // The void line carries the opposite sign of the original quantity, in the same unit.
            // An intake of +3 becomes a line of -3.
            var delta = Quantity.Zero(entry.QuantityDelta.Unit) - entry.QuantityDelta;
            lines.Add(new DocumentLine(
                ids.NewId(),
                lines.Count + 1,
                lines.Count,
                entry.ProductUid,
                delta,
                entry.BatchUid,
                entry.SerialUid));
            if (entry.SerialUid is { } serialised)
            {
                serialMoves.Add(new SerialMove(
                    lines.Count - 1,
                    serialised,
                    delta.IsNegative ? SerialState.WrittenOff : SerialState.InStock,
                    entry.LocationUid));
            }
        }

        foreach (var move in serialMoves)
        {
            // Only the *undoing* move is checked: its from-state is where the unit
            // sits now. If the current state does not premise the undo — something
            // else has moved the unit since — the document names exactly that line
            // and attempts no write.
            var leaving = move.State != SerialState.InStock;
            var unit = serials.Find(move.SerialUid);
            // A missing unit, a state that has moved on, or a product that differs from the line
            // all refuse the void. The refusal names this line and writes nothing.
            if (unit is null || (leaving ? unit.State != SerialState.InStock : SerialStateRules.IsHeld(unit.State))
                || (leaving && unit.LocationUid != move.LocationUid)
                || unit.ProductUid != lines[move.Line].ProductUid)
            {
                return PrepareOutcome.Refused(new AdjustmentOutcome(AdjustmentVerdict.RefusedStockMoved, default, string.Empty, 0, move.Line, false, null));
            }
        }

        var voidAdjustment = new NewAdjustment(
            request.LocationUid,
            request.Reason,
            request.Note ?? string.Empty,
            [.. lines.Select(each => new AdjustmentLineRequest(each.ProductUid, each.Delta, each.BatchUid))],
            ApprovedBy: request.ApprovedBy,
            ClientKey: request.DocumentUid,
            ReversesUid: request.DocumentUid);

        return PrepareOutcome.Ready(new PreparedAdjustment(document, voidAdjustment, series, movements, lines, serialMoves));
    }

    /// <summary>
    /// Registers the serialised units an intake plan names, as one adjustment document.
    /// </summary>
    public Task<SerialIntakeWrite> RegisterSerialsAsync(
        Guid actorUid,
        Guid? registerUid,
        SerialIntakePlan plan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        Task<SerialIntakeWrite>? written = null;
        RegisterUnits(actorUid, registerUid, plan, cancellationToken, ref written);
        // A null task is replaced by a completed SerialStateChanged result that lists no units and
        // reports no write.
        return written ?? Task.FromResult(new SerialIntakeWrite(
            new AdjustmentOutcome(AdjustmentVerdict.RefusedStockMoved, default, string.Empty, 0, -1, false, null),
            Array.Empty<Guid>(),
            false));
    }

    private void RegisterUnits(
        Guid actorUid,
        Guid? registerUid,
        SerialIntakePlan plan,
        CancellationToken cancellationToken,
        ref Task<SerialIntakeWrite>? written)
    {
        written = RegisterSerialsCoreAsync(actorUid, registerUid, plan, cancellationToken);
    }

    /// <summary>
    /// Answers an intake already recorded under the client key, with the units its
    /// document wrote, reporting no fresh write; null when the key recorded nothing.
    /// </summary>
    public SerialIntakeWrite? FindIntake(Guid clientKey)
    {
        AdjustmentOutcome recorded;
        if (Replay(clientKey) is { } replay)
        {
            recorded = replay;
        }
        else
        {
            return null;
        }

        // A replay reports false for a fresh write, so the caller can tell a repeated request from
        // a new one.
        return new SerialIntakeWrite(recorded, UnitsOf(recorded.DocumentUid), false);
    }

    /// <summary>Takes the movement instant from the writer, so a finish step can pin it.</summary>
    internal StockMovementInstant TakeInstant() => stock.TakeInstant();

    /// <summary>
    /// Records every prepared document in ONE movement transaction, each under its
    /// own journalled operation and queued for replication from the same connection.
    /// A refusal of any document lands nothing.
    /// </summary>
    internal async Task<AdjustmentsCommitted> CommitManyAsync(
        Guid actorUid,
        Guid? registerUid,
        IReadOnlyList<PreparedAdjustment> documents,
        Action<DatastoreConnection>? before,
        Func<DatastoreConnection, IReadOnlyList<AdjustmentCommitted>, IReadOnlyList<FinalisationRow>> after,
        StockMovementInstant at,
        CancellationToken cancellationToken = default,
        SerialIntakePlan? intake = null)
    {
        ArgumentNullException.ThrowIfNull(documents);

        // With no policy source configured, stock may go below zero.
        var policy = negativeStock?.Invoke() ?? NegativeStockPolicy.Allowed;

        // The shortfall scan reads only measured lines, so the product table is
        // fetched once per touched product over the whole batch.
        var measured = new Dictionary<Guid, StockedProduct>();
        var movements = new List<StockMovementRequest>();
        var offsets = new List<int>(documents.Count);
        foreach (var document in documents)
        {
            offsets.Add(movements.Count);
            // Opening-balance documents are never measured for shortfall. Their outgoing movements
            // add no products to the scan.
            if (document.Request.Reason != MovementReason.OpeningStock)
            {
                foreach (var movement in document.Movements)
                {
                    // Only outgoing movements can cause a shortfall. Each product is looked up at
                    // most once per batch.
                    if (movement.Direction != MovementDirection.Decrease || measured.ContainsKey(movement.ProductUid))
                    {
                        continue;
                    }

                    // A product the catalogue cannot find is left unmeasured, so the scan skips
                    // its movements.
                    if (products.Find(movement.ProductUid) is { } product)
                    {
                        measured[movement.ProductUid] = product;
                    }
                }
            }

            movements.AddRange(document.Movements);
        }

        var operations = new List<OpenOperation>(documents.Count);
        foreach (var _ in documents)
        {
            // Each document gets its own journal operation, opened before the transaction. Every
            // path that fails must abandon all of them.
            operations.Add(journal.Open(deviceOrdinal, OplogEntityKind.Adjustment, stock.Effective));
        }

        var committed = new List<AdjustmentCommitted>(documents.Count);
        try
        {
            await stock.AppendAsync(
                new StockMovementContext(actorUid, registerUid),
                movements,
                (connection, instant) =>
                {
                    // The caller's hook runs first inside the transaction, before any document is
                    // checked.
                    before?.Invoke(connection);

                    for (var index = 0; index < documents.Count; index++)
                    {
                        var document = documents[index];
                        try
                        {
                            // Documents are checked in batch order, so the first failing document
                            // is the one reported.
                            CheckWithin(connection, document.Request, document.Lines, document.SerialRows, document.Pins);
                        }
                        catch (AdjustmentRefusal refusal)
                        {
                            // Every document is re-validated against the store between the
                            // prepare reads and this transaction, so a sibling's refusal
                            // names the failing document and the whole batch lands nothing.
                            throw new AdjustmentRefusal(refusal.Verdict, refusal.Line, refusal.Available, index);
                        }
                    }

                    // The shortfall scan runs only after every document passes its own checks. It
                    // sees the whole batch's movements together, so two documents draining the
                    // same stock are caught.
                    if (measured.Count > 0
                        && StockAvailability.FirstShortfallWithin(connection, movements, measured, policy) is { } lack)
                    {
                        // Movements from all documents sit in one flat list, and offsets[i] is
                        // where document i's movements begin. The owner is the last document whose
                        // start offset is at or below the failing index. Example: with offsets [0,
                        // 3, 5] and a shortfall at movement 4, the owner is document 1 and the
                        // line is 4 - 3 = 1.
                        var owner = offsets.FindLastIndex(offset => offset <= lack.MovementIndex);
                        throw new AdjustmentRefusal(
                            AdjustmentVerdict.RefusedStockShort,
                            documents[owner].Lines[lack.MovementIndex - offsets[owner]].RequestLine,
                            lack.Available,
                            owner);
                    }

                    // ONE shared instant authors every document.
                    var rows = new List<FinalisationRow>();
                    // The committed list is cleared in case the transaction body runs again, so a
                    // retry does not append duplicates.
                    committed.Clear();
                    for (var index = 0; index < documents.Count; index++)
                    {
                        var document = documents[index];
                        rows.AddRange(BuildRows(
                            connection,
                            instant,
                            actorUid,
                            document.DocumentUid,
                            document.Request,
                            document.Numbering,
                            document.Lines,
                            document.SerialRows,
                            intake,
                            operations[index].Key!.Value,
                            out var number));
                        committed.Add(new AdjustmentCommitted(document.DocumentUid, number, document.Movements.Count, instant));
                    }

                    if (after is not null)
                    {
                        // The caller's rows join the same write and can see the document numbers
                        // just allocated.
                        rows.AddRange(after(connection, committed));
                    }

                    return rows;
                },
                (connection, instant, entries) =>
                {
                    for (var index = 0; index < documents.Count; index++)
                    {
                        // Replication is queued on the same connection, so a document is never
                        // recorded without its sync row.
                        StockDocumentReplication.QueueAdjustment(
                            connection,
                            oplog,
                            ids,
                            operations[index],
                            documents[index].DocumentUid,
                            instant.Timestamps.OccurredAtUtc,
                            deviceOrdinal);
                    }

                    // Each document's journal joins the same write as its movements.
                    return LedgerRows.ForStock(connection, entries, ids, branchUid, deviceOrdinal, instant);
                },
                at: at,
                cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch (AdjustmentRefusal refusal)
        {
            // A refusal abandons every opened operation and lands no documents. The result names
            // the document, line and available quantity.
            AbandonAll(operations);
            return new AdjustmentsCommitted([], refusal.Verdict, refusal.Document, refusal.Line, refusal.Available);
        }
        catch
        {
            // Any other failure also abandons every operation, then rethrows.
            AbandonAll(operations);
            throw;
        }

        // Outcomes are built only after the transaction succeeds. The committed list then holds
        // one entry per document, in batch order.
        var outcomes = new List<AdjustmentOutcome>(documents.Count);
        for (var index = 0; index < documents.Count; index++)
        {
            outcomes.Add(new AdjustmentOutcome(
                AdjustmentVerdict.Applied,
                documents[index].DocumentUid,
                committed[index].DocumentNumber,
                documents[index].Movements.Count,
                -1,
                false,
                null));
        }

        return new AdjustmentsCommitted(outcomes, null, 0, -1, null);
    }

    private void AbandonAll(List<OpenOperation> operations)
    {
        foreach (var operation in operations)
        {
            journal.Abandon(operation, stock.Effective);
        }
    }

    private List<FinalisationRow> BuildRows(
        DatastoreConnection connection,
        StockMovementInstant instant,
        Guid actorUid,
        Guid documentUid,
        NewAdjustment request,
        (NumberingSeriesDefinition Definition, NumberingSeries Series) numbering,
        List<DocumentLine> lines,
        List<SerialMove> serialRows,
        SerialIntakePlan? intake,
        Guid operationUid,
        out string documentNumber)
    {
        // The number is allocated inside the transaction through this connection's counter store,
        // so a rolled-back write leaves no number used.
        var allocator = new NumberingAllocator(new SqliteNumberingCounterStore(connection, deviceOrdinal));
        var allocation = allocator.Allocate(numbering.Series, instant.Timestamps.OccurredAtUtc, calendar);
        documentNumber = allocation.DocumentNumber;
        var issuedAtUnix = instant.Timestamps.OccurredAtUtc.ToUnixTimeSeconds();

        // The capacity covers one document row, one row per line, and rows for each intake unit.
        var finalisation = new List<FinalisationRow>(lines.Count + 1 + (intake?.Units.Count ?? 0))
        {
            DocumentRow(documentUid, allocation, numbering.Definition.Uid, actorUid, request, instant, operationUid),
        };

        if (intake is not null)
        {
            for (var index = 0; index < intake.Units.Count; index++)
            {
                var unit = intake.Units[index];
                // A new unit gets insert rows. A readmission is checked against its current state
                // first.
                if (!intake.IsReadmission(unit.Uid))
                {
                    finalisation.AddRange(units.InsertRows(unit, issuedAtUnix));
                    continue;
                }

                // A readmitted unit must exist and must no longer be held anywhere.
                var current = units.StateWithin(connection, unit.Uid);
                if (current is null || SerialStateRules.IsHeld(current.Value.Item1))
                {
                    // The refusal names the unit's index in the intake plan as the line.
                    throw new AdjustmentRefusal(AdjustmentVerdict.RefusedStockMoved, index, null, 0);
                }

                var codes = intake.Readmissions[unit.Uid];
                // The readmission gets the codes recorded for it plus the count of the unit's
                // existing codes.
                finalisation.AddRange(units.ReadmitRows(unit, codes, unit.Codes.Count));
            }
        }

        foreach (var line in lines)
        {
            finalisation.Add(LineRow(documentUid, line));
        }

        // A transfer's serial moves name their destination explicitly; a
        // disappearance is implied by the line itself; and when an intake plan
        // is present the units were just registered by this same write, so
        // deriving a Left-Stock move here would force away the registered
        // state the plan already wrote.
        if (serialRows is not null)
        {
            foreach (var move in serialRows)
            {
                finalisation.Add(units.StateRow(move.SerialUid, move.State, move.LocationUid));
            }
        }
        else if (intake is null)
        {
            foreach (var line in lines)
            {
                if (line.SerialUid is not { } serialUid)
                {
                    continue;
                }

                // A negative line on a serialised unit takes that unit out of stock.
                if (line.Delta.IsNegative)
                {
                    finalisation.Add(units.StateRow(serialUid, SerialState.WrittenOff, null));
                }
            }
        }

        return finalisation;
    }

    private void CheckWithin(
        DatastoreConnection connection,
        NewAdjustment request,
        List<DocumentLine> lines,
        List<SerialMove> serialRows,
        IReadOnlyList<PinnedPosition>? pins)
    {
        // The re-check runs inside the write transaction, so each document lands
        // or refuses as a whole.
        RecheckWithin(connection, request.LocationUid, lines, serialRows, request.ReversesUid);

        ConfirmPins(connection, request.LocationUid, pins);
    }

    private bool ProductMovedOn(DatastoreConnection connection, Guid serialUid, Guid lineProductUid)
        => units.ProductWithin(connection, serialUid) is { } current && current != lineProductUid;
}
