/*
 * Records stock transfers between two locations of this branch, from raising and approval through
 * dispatch to receipt. Both dispatch paths, and any receipt that moves or writes off stock, hand
 * their movement requests to the ledger writer's AppendAsync. Its finalise callback re-checks
 * status, stock and serial units on the open connection and returns the document, line, unit and
 * event rows to write with the movements, and postCommit then queues the replication entry. Each
 * of these opens a journal operation first and abandons it when a refusal is caught. Raising,
 * amending, cancelling, approving and a receipt with no movements write straight through the
 * datastore writer, guarded on document status. Refusals come back as TransferOutcome verdicts
 * with an empty uid and number rather than as exceptions.
 */
using TalroVia.Domain.Catalog;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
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
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// Raises, amends, cancels, approves, dispatches and receives the stores' movements of stock.
///
/// <para>A dispatch issues stock from the source location and puts the same quantity in an
/// in-transit location. A receipt issues from that location into the destination, and an
/// outstanding shortfall may be written off there. Every change of stock runs through the ledger
/// writer in one transaction with the document's rows and its replication event.</para>
///
/// <para>A serialised product moves one unit per movement, and each unit's location follows it in
/// the same transaction.</para>
/// </summary>
[EditionFeature(Feature.InterStoreShare)]
public sealed class StockTransferService : ITransferWriter
{
    /// <summary>
    /// Receives each movement list together with the finalise and postCommit callbacks; the rows
    /// finalise returns are written alongside those movements.
    /// </summary>
    private readonly StockLedgerWriter stock;
    /// <summary>
    /// Used for the writes that move no stock: create, amend, cancel, approve and a receipt with no
    /// movements. Its callbacks are given CancellationToken.None, so the caller's token is only
    /// checked before submission.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Read through NumberingSeriesResolver for this branch with no register; the definition it
    /// yields numbers both directly dispatched and raised transfers.
    /// </summary>
    private readonly INumberingSeriesStore series;
    /// <summary>
    /// Looked up for each line before any write; a product it cannot find refuses the whole request
    /// as an unknown product.
    /// </summary>
    private readonly IStockedProductQuery products;
    private readonly IProductNameQuery names;
    /// <summary>
    /// Supplies the average unit cost at the source location, which becomes the line's cost and the
    /// cost of the receiving leg. When the position is unspecified, the product's default purchase
    /// cost per base unit is used instead.
    /// </summary>
    private readonly IStockPositionQuery positions;
    private readonly IIdGenerator ids;
    /// <summary>
    /// Effective supplies the raised, cancelled, approved and movement-free received times and the
    /// journal timestamps; SystemUtc is stored only on raised documents, in the system clock
    /// column.
    /// </summary>
    private readonly IClock clock;
    private readonly BusinessDayCalendar calendar;
    /// <summary>
    /// Invoked each time a raised document row is bound, so the value recorded is the one current
    /// at that insert.
    /// </summary>
    private readonly Func<TimeConfidence> confidence;
    /// <summary>
    /// Bound as both source and destination branch of every document inserted here, and used to
    /// pick the numbering series, to stamp replication events and to post receipt ledger rows.
    /// </summary>
    private readonly Guid branchUid;
    /// <summary>
    /// Passed to the numbering counter store, the journal, replication and every inserted document,
    /// so allocations and events are attributed to this device.
    /// </summary>
    private readonly int deviceOrdinal;
    /// <summary>
    /// An operation is opened before each ledger append and handed to the replication queueing in
    /// postCommit; every refusal caught after the append abandons it.
    /// </summary>
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    /// <summary>
    /// When no delegate is supplied, stock checks run under NegativeStockPolicy.Allowed. The
    /// delegate is read once per dispatch, before the append starts.
    /// </summary>
    private readonly Func<NegativeStockPolicy>? negativeStock;
    /// <summary>
    /// Needed for serialised products: TryExpand refuses every line of a product whose serial
    /// capture is not Off while this is null.
    /// </summary>
    private readonly ISerialStore? serials;

    public StockTransferService(StockLedgerWriter stock,
                                DatastoreWriter writer,
                                INumberingSeriesStore series,
                                IStockedProductQuery products,
                                IProductNameQuery names,
                                IStockPositionQuery positions,
                                IIdGenerator ids,
                                IClock clock,
                                BusinessDayCalendar calendar,
                                Func<TimeConfidence> confidence,
                                Guid branchUid,
                                int deviceOrdinal,
                                OperationJournal journal,
                                OplogWriter oplog,
                                Func<NegativeStockPolicy>? negativeStock = null,
                                ISerialStore? serials = null)
    {
        // The two optional collaborators are the only reference arguments left unchecked;
        // branchUid and deviceOrdinal are stored as given.
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(confidence);
        this.stock = stock;
        this.writer = writer;
        this.series = series;
        this.products = products;
        this.names = names;
        this.positions = positions;
        this.ids = ids;
        this.clock = clock;
        this.calendar = calendar;
        this.confidence = confidence;
        this.branchUid = branchUid;
        this.deviceOrdinal = deviceOrdinal;
        this.negativeStock = negativeStock;
        this.serials = serials;
        this.journal = journal;
        this.oplog = oplog;
    }

    /// <inheritdoc />
    public async Task<TransferOutcome> DispatchAsync(Guid actorUid,
                                                     Guid? registerUid,
                                                     Guid inTransitLocationUid,
                                                     NewTransfer request,
                                                     CancellationToken cancellationToken = default)
    {
        // Inserts the document already in transit, with no draft or approval step of its own; an
        // approver named on the request is recorded with the dispatch time.
        ArgumentNullException.ThrowIfNull(request);

        // Without a series that builds, the call returns before any id is minted or connection
        // taken. Like every refusal here, it still reports InTransit as the status.
        var definition = ResolveSeries();
        if (definition is null || !definition.TryBuild(out var resolved, out _))
            return new(TransferVerdict.RefusedNoNumberingSeries, Guid.Empty, "", TransferStatus.InTransit, 0);

        // Minted before the lines are expanded, so every movement pair can carry the document uid
        // as its source reference.
        var transferUid = ids.NewId();
        // TryExpand turns serialised lines into one entry per unit. Its refusal is returned
        // unchanged and nothing is written.
        if (!TryExpand(request.Lines, request.SourceLocationUid, out var moving, out var refusal))
            return refusal;

        // Each expanded entry yields an issue and a receiving leg, hence twice the capacity.
        var movements = new List<StockMovementRequest>(moving.Count * 2);
        var lines = new List<StoredLine>(moving.Count);
        // Maps each product to its catalogue record for the shortfall check; several lines of one
        // product store the same product found again.
        var measured = new Dictionary<Guid, StockedProduct>();
        foreach (var each in moving)
        {
            var product = each.Product;
            measured[each.ProductUid] = product;
            // The issue leaves the source and the receiving leg enters the in-transit location
            // with the same quantity and batch; each pair gets its own fresh id.
            var (issue, produce) = StockMovementRequest.TransferPair(
                each.ProductUid, request.SourceLocationUid, inTransitLocationUid,
                each.Quantity, transferUid, ids.NewId(), each.BatchUid);
            (issue, produce) = WithUnit(issue, produce, each.SerialUid);
            // The cost is read in the product's base unit before the append starts, outside the
            // transaction that writes the movements.
            var position = positions.At(each.ProductUid, request.SourceLocationUid, product.BaseUnit);
            Money? averageCost = position.IsSpecified ? position.AverageUnitCost : null;
            // In transit takes the stock at the line's cost, so the value that left arrives.
            movements.Add(issue);
            movements.Add(produce with { UnitCost = averageCost ?? product.DefaultPurchaseCostPerBaseUnit });

            lines.Add(new(ids.NewId(), lines.Count + 1, each.ProductUid, names.NameOf(each.ProductUid),
                each.Quantity, averageCost ?? product.DefaultPurchaseCostPerBaseUnit, each.BatchUid,
                each.SerialUid));
        }

        // Reached only when the request has no lines at all, since TryExpand refuses every other
        // invalid case.
        if (movements.Count == 0)
            return new(TransferVerdict.RefusedNoLines, Guid.Empty, "", TransferStatus.InTransit, 0);

        var sourceLocationUid = request.SourceLocationUid;
        // Assigned inside finalise once the number is allocated, and read after the append
        // returns.
        var documentNumber = string.Empty;
        var policy = negativeStock?.Invoke() ?? NegativeStockPolicy.Allowed;
        // Opened before the append so the event row written inside the transaction can carry the
        // operation key; the catches below abandon it.
        var operation = journal.Open(deviceOrdinal, OplogEntityKind.StockedProductTransfer, clock.Effective);
        // The same uid goes into the event row inside the transaction and into the replication
        // queue after commit, which links the two.
        var eventUid = ids.NewId();

        try
        {
            await stock.AppendAsync(
                new StockMovementContext(actorUid, registerUid),
                movements,
                finalise: (connection, instant) =>
                {
                    // Runs inside the transaction, after the earlier catalogue and serial reads,
                    // so stock and units are judged as they stand at the write. An exception here
                    // leaves AppendAsync and is mapped to a verdict by the catches below.
                    EnsureSourceCovers(connection, movements, measured, policy);
                    // TryExpand checked the units against the serial store before the append; this
                    // repeats the state, location and product check on the connection.
                    EnsureUnitsAt(connection, moving.Select(each => (each.ProductUid, each.SerialUid)),
                        sourceLocationUid);
                    // Allocation comes after both checks, so a dispatch refused for stock or units
                    // never draws a number. The allocation uses the movement's occurrence time and
                    // the business-day calendar.
                    var allocation = new NumberingAllocator(new SqliteNumberingCounterStore(
                            connection, deviceOrdinal))
                        .Allocate(resolved, instant.Timestamps.OccurredAtUtc, calendar);
                    documentNumber = allocation.DocumentNumber;

                    var rows = new List<FinalisationRow>(lines.Count + 1)
                    {
                        DocumentRow(transferUid, allocation, definition.Uid, actorUid, inTransitLocationUid,
                            request, instant)
                    };
                    foreach (var line in lines)
                    {
                        // With dispatched set, the line's base quantity fills the dispatched
                        // column and the requested column stays NULL.
                        rows.Add(LineRow(transferUid, line, dispatched: true));
                        // Moves the unit's recorded location to in-transit in the same write as
                        // its stock movement.
                        if (line.SerialUid is { } serialUid)
                            rows.Add(SqliteSerialStore.LocationRow(serialUid, inTransitLocationUid));
                    }
                    // Carries the freshly allocated number and the journal operation's key;
                    // postCommit queues the same event uid.
                    rows.Add(TransferReplication.EventRow(eventUid, transferUid, 1, allocation.DocumentNumber,
                        branchUid, actorUid, instant, deviceOrdinal, operation.Key.Value));
                    return rows;
                },
                postCommit: (connection, instant, _) =>
                {
                    // Runs after commit and adds no further rows.
                    TransferReplication.Queue(connection, oplog, ids, operation, eventUid,
                        instant.Timestamps.OccurredAtUtc, deviceOrdinal);
                    return [];
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (TransferStockShortException @short)
        {
            // Only the batch check supplies a batch uid, so a refusal on the location's own stock
            // level carries none.
            journal.Abandon(operation, clock.Effective);
            return new(TransferVerdict.RefusedStockShort, Guid.Empty, "", TransferStatus.InTransit, 0,
                @short.ProductUid, @short.Available, @short.BatchUid);
        }
        catch (TransferSerialException fault)
        {
            journal.Abandon(operation, clock.Effective);
            // VariantMoved is set when the unit now belongs to another product; a unit that is not
            // in stock at the source gives the plain serial refusal.
            return new(fault.VariantMoved ? TransferVerdict.RefusedDeviceVariantMoved : TransferVerdict.RefusedSerial,
                Guid.Empty, "", TransferStatus.InTransit, 0, fault.ProductUid);
        }

        // The count is of stored lines, so a serialised request counts one line per unit.
        return new(TransferVerdict.Applied, transferUid, documentNumber, TransferStatus.InTransit, lines.Count);
    }

    /// <inheritdoc />
    public async Task<TransferOutcome> ReceiveAsync(Guid actorUid,
                                                    Guid? registerUid,
                                                    StockTransfer transfer,
                                                    TransferReceipt receipt,
                                                    CancellationToken cancellationToken = default)
    {
        // The transfer passed in is the caller's earlier read. The checks inside the write refuse
        // the receipt as raced if the stored status or any received quantity has moved on since
        // that read.
        ArgumentNullException.ThrowIfNull(transfer);
        ArgumentNullException.ThrowIfNull(receipt);

        var movements = new List<StockMovementRequest>(receipt.Lines.Count * 2);
        var updates = new List<ReceivedLine>(receipt.Lines.Count);
        // Duplicate line uids in the transfer make ToDictionary throw.
        var originals = transfer.Lines.ToDictionary(line => line.Uid);
        var unitRows = new List<FinalisationRow>();
        // A transfer with no in-transit location is refused before any receipt line is examined.
        if (transfer.InTransitLocationUid is not { } inTransitLocationUid)
            return new(TransferVerdict.RefusedNotInTransit, Guid.Empty, "", TransferStatus.InTransit, 0);

        // Every receipt line must name a line of this transfer that has a dispatched quantity. One
        // that does not refuses the whole receipt, and nothing is written.
        foreach (var each in receipt.Lines)
        {
            if (!originals.TryGetValue(each.LineUid, out var original))
                return new(TransferVerdict.RefusedNotInTransit, Guid.Empty, "", TransferStatus.InTransit, 0);

            if (original.Dispatched is not { } dispatched)
                return new(TransferVerdict.RefusedNotInTransit, Guid.Empty, "", TransferStatus.InTransit, 0);
            // Quantities are cumulative: with 10 dispatched, 4 already received and 5 arriving
            // now, cumulative is 9 and outstanding is 1.
            var alreadyReceived = original.Received ?? Quantity.Zero(dispatched.Unit);
            var cumulative = alreadyReceived + each.Received;
            var outstanding = dispatched - cumulative;

            // A line received as zero adds no movement, but it can still write off its outstanding
            // quantity or record a reason.
            if (!each.Received.IsZero)
            {
                // Issues from the in-transit location into the destination under the line's
                // original batch, with its own fresh id.
                var (issue, produce) = StockMovementRequest.TransferPair(
                    original.ProductUid, inTransitLocationUid, transfer.DestinationLocationUid,
                    each.Received, transfer.Uid, ids.NewId(), original.BatchUid);
                (issue, produce) = WithUnit(issue, produce, original.SerialUid);
                movements.Add(issue);
                // The destination takes the stock at the line's cost, the value that left the source.
                movements.Add(produce with { UnitCost = original.UnitCost });
                // The unit's location follows it to the destination in the same write.
                if (original.SerialUid is { } serialUid)
                    unitRows.Add(SqliteSerialStore.LocationRow(serialUid, transfer.DestinationLocationUid));
            }

            // In the example above, the outstanding 1 is removed here only under the write-off
            // disposition; otherwise it stays outstanding for a later receipt.
            var writeOff = !outstanding.IsZero
                           && each.Disposition == ShortfallDisposition.WriteOffAsLoss;
            if (writeOff)
            {
                // A single decrease with no matching increase, so the lost quantity leaves
                // in-transit and arrives nowhere.
                movements.Add(new StockMovementRequest(
                    original.ProductUid, inTransitLocationUid, outstanding,
                    MovementDirection.Decrease, MovementReason.TransferLoss,
                    StockSourceType.Transfer, transfer.Uid, BatchUid: original.BatchUid,
                    SerialUid: original.SerialUid));
                // The unit is marked written off where it was lost, at the in-transit location.
                if (original.SerialUid is { } consumedUid)
                    unitRows.Add(SqliteSerialStore.StateRow(consumedUid, SerialState.WrittenOff,
                        inTransitLocationUid));
            }

            // The line records what arrived. After a write-off nothing is outstanding, so it reads
            // as closed and the written-off quantity shows as missing. The discrepancy reason is
            // kept only when a shortfall was written off or remains.
            updates.Add(new ReceivedLine(original.Uid,
                cumulative,
                writeOff || !outstanding.IsZero ? each.DiscrepancyReason : null,
                writeOff ? Quantity.Zero(dispatched.Unit) : outstanding));
        }

        // The transfer counts as fully received when every line was either updated now with
        // nothing outstanding, or left out of this receipt but already received with a zero
        // shortfall. Two lines, one fully received now and one never received, give
        // PartiallyReceived.
        var fullyReceived = transfer.Lines.All(line =>
        {
            // Matched by line uid with a linear search through this receipt's updates.
            var update = updates.FirstOrDefault(each => each.LineUid == line.Uid);
            return update is null
                ? line.IsReceived && line.Shortfall.IsZero
                : update.Outstanding.IsZero;
        });
        var status = fullyReceived ? TransferStatus.Received : TransferStatus.PartiallyReceived;
        // Used only by the movement-free write; the ledger path takes its times from the instant
        // the ledger writer supplies.
        var receivedAt = clock.Effective;
        var businessDay = calendar.DayOf(receivedAt);

        // No movements means nothing arrived and nothing was written off. Only the status,
        // received quantities and reasons change, so no journal operation, event row or
        // replication entry is made.
        if (movements.Count == 0)
        {
            // The caller's token is honoured only up to here. Submit is given
            // CancellationToken.None, so a cancel requested after this point does not stop the
            // write.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await writer.Submit(connection =>
                {
                    // BEGIN IMMEDIATE takes the write lock before the check, so no other writer
                    // can change the document between the check and the updates.
                    SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
                    try
                    {
                        // Throws TransferRaceException when the status no longer permits receipt
                        // or a line's stored received quantity differs from the caller's read.
                        EnsureReceiptStillApplies(connection, transfer, updates);
                        CloseDocument(connection, transfer.Uid, actorUid, status, receivedAt, businessDay);
                        foreach (var update in updates)
                            UpdateLine(connection, update);
                        SqliteCall.Execute(connection.Handle, "COMMIT;");
                    }
                    catch
                    {
                        // Rolls back before rethrowing, so a raced receipt leaves nothing behind.
                        // Only the race exception is turned into a verdict; any other exception
                        // reaches the caller.
                        SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                        throw;
                    }
                }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (TransferRaceException)
            {
                return new(TransferVerdict.RefusedRaced, Guid.Empty, "", TransferStatus.InTransit, 0);
            }
            // Reports the document's existing number and a count of zero, since no movement was
            // written.
            return new(TransferVerdict.Applied, transfer.Uid, transfer.DocumentNumber, status, 0);
        }

        // Opened only on this path, where stock will move.
        var operation = journal.Open(deviceOrdinal, OplogEntityKind.StockedProductTransfer, clock.Effective);
        var eventUid = ids.NewId();

        try
        {
            await stock.AppendAsync(
                new StockMovementContext(actorUid, registerUid),
                movements,
                finalise: (connection, instant) =>
                {
                    // The same race check as the movement-free path, here inside the ledger
                    // transaction; the product check on the units follows it.
                    EnsureReceiptStillApplies(connection, transfer, updates);
                    EnsureReceivedUnitsAreTheirLinesProduct(connection, transfer, updates);
                    // The received time and business day come from the instant, so the document
                    // and the movements agree.
                    var rows = new List<FinalisationRow>(updates.Count + 2)
                    {
                        CloseDocumentRow(transfer.Uid, actorUid, status, instant.Timestamps.OccurredAtUtc,
                            instant.BusinessDay)
                    };
                    foreach (var update in updates)
                        rows.Add(UpdateLineRow(update));
                    // The unit location and write-off rows follow the line updates in the same
                    // write.
                    rows.AddRange(unitRows);
                    // No number is allocated at receipt, so the event carries the document's
                    // existing number.
                    rows.Add(TransferReplication.EventRow(eventUid, transfer.Uid, 2, transfer.DocumentNumber,
                        this.branchUid, actorUid, instant, deviceOrdinal, operation.Key.Value));
                    return rows;
                },
                postCommit: (connection, instant, entries) =>
                {
                    // Queued only after commit, as in both dispatch paths.
                    TransferReplication.Queue(connection, oplog, ids, operation, eventUid,
                        instant.Timestamps.OccurredAtUtc, deviceOrdinal);
                    // What arrived short and was written off reaches the books with the receipt.
                    return LedgerRows.ForStock(connection, entries, ids, branchUid, deviceOrdinal, instant);
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (TransferRaceException)
        {
            // A raced receipt writes nothing and frees its journal operation.
            journal.Abandon(operation, clock.Effective);
            return new(TransferVerdict.RefusedRaced, Guid.Empty, "", TransferStatus.InTransit, 0);
        }
        catch (TransferSerialException fault)
        {
            // The receipt's only unit check is the product one, which always sets VariantMoved, so
            // this is always the device-variant verdict.
            journal.Abandon(operation, clock.Effective);
            return new(TransferVerdict.RefusedDeviceVariantMoved, Guid.Empty, "", TransferStatus.InTransit, 0,
                fault.ProductUid);
        }

        // The count is of movements, not lines. One line received with a remainder written off
        // counts three: the issue, the receipt and the loss.
        return new(TransferVerdict.Applied, transfer.Uid, transfer.DocumentNumber, status, movements.Count);
    }

    /// <summary>
    /// Raises a transfer without moving anything yet: an
    /// internal movement, or a demand replenishment that waits for approval.
    /// </summary>
    public async Task<TransferOutcome> CreateAsync(Guid actorUid,
                                                   Guid? registerUid,
                                                   NewTransferDocument request,
                                                   CancellationToken cancellationToken = default)
    {
        // Moves no stock and writes no journal operation or replication event; the document and
        // its lines are inserted inside one Submit callback.
        ArgumentNullException.ThrowIfNull(request);

        // Uses the same series as a direct dispatch, resolved before the lines so that a missing
        // series refuses first.
        var definition = ResolveSeries();
        if (definition is null || !definition.TryBuild(out var resolved, out _))
            return new(TransferVerdict.RefusedNoNumberingSeries, Guid.Empty, "", TransferStatus.InTransit, 0);

        // Lines are expanded and priced as for a direct dispatch. Serialised units are checked
        // against the serial store now, and checked again on the connection only when the transfer
        // is dispatched.
        if (!TryResolveLines(request.Lines, request.SourceLocationUid, out var lines, out var refusal))
            return refusal;

        var transferUid = ids.NewId();
        var raisedAt = clock.Effective;
        var businessDay = calendar.DayOf(raisedAt);
        // A destination-origin request opens as Requested and records its requester; any other
        // origin opens as Draft with the requester columns left NULL.
        var opening = request.Origin == TransferOrigin.Destination
            ? TransferStatus.Requested
            : TransferStatus.Draft;
        string documentNumber;

        // As with every Submit here, the write runs with CancellationToken.None once this check
        // passes.
        cancellationToken.ThrowIfCancellationRequested();
        documentNumber = await writer.Submit(connection =>
        {
            // The number is allocated on the writer's connection at the raise time read before the
            // write.
            var allocation = new NumberingAllocator(new SqliteNumberingCounterStore(
                    connection, deviceOrdinal))
                .Allocate(resolved, raisedAt, calendar);
            var documentRow = PendingDocumentRow(transferUid, allocation, definition.Uid, actorUid, request,
                opening, raisedAt, businessDay);
            SecurityRowStamp.Execute(connection, documentRow.Sql, documentRow.Bind);
            foreach (var line in lines)
            {
                // Without dispatched set, the base quantity fills the requested column and the
                // dispatched column stays NULL.
                var lineRow = LineRow(transferUid, line, dispatched: false);
                SecurityRowStamp.Execute(connection, lineRow.Sql, lineRow.Bind);
            }
            return allocation.DocumentNumber;
        }, CancellationToken.None).ConfigureAwait(false);

        // The status reported is the opening one, Requested or Draft, not InTransit.
        return new(TransferVerdict.Applied, transferUid, documentNumber, opening, lines.Count);
    }

    /// <summary>
    /// Replaces an amendable transfer's reference, note and lines.
    /// </summary>
    public async Task<TransferOutcome> AmendAsync(Guid actorUid,
                                                  StockTransfer transfer,
                                                  AmendTransfer request,
                                                  CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        ArgumentNullException.ThrowIfNull(request);

        // Lines are re-expanded against the transfer's source and re-priced at the current average
        // cost, each with a fresh uid.
        if (!TryResolveLines(request.Lines, transfer.SourceLocationUid, out var lines, out var refusal))
            return refusal;

        cancellationToken.ThrowIfCancellationRequested();
        var applied = await writer.Submit(connection =>
        {
            // The header update is guarded on the amendable statuses. If the document has left
            // them, no row changes and nothing else is touched.
            SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                UPDATE transfer_document
                   SET reference = ?2, note = ?3
                 WHERE uid = ?1 AND status IN ({AmendableStatuses});
                """), statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, transfer.Uid);
                raw.sqlite3_bind_text(statement, 2, request.Reference ?? string.Empty);
                raw.sqlite3_bind_text(statement, 3, request.Note ?? string.Empty);
            });
            // sqlite3_changes reports the rows changed by the most recent statement on this
            // connection, here the guarded update.
            if (raw.sqlite3_changes(connection.Handle) == 0)
                return false;

            // All existing lines are deleted and the new list is inserted, so line uids change on
            // every amend. This runs only after the guarded update matched.
            SecurityRowStamp.Execute(connection,
                "DELETE FROM transfer_line WHERE document_uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, transfer.Uid));
            foreach (var line in lines)
            {
                var lineRow = LineRow(transfer.Uid, line, dispatched: false);
                SecurityRowStamp.Execute(connection, lineRow.Sql, lineRow.Bind);
            }
            return true;
        }, CancellationToken.None).ConfigureAwait(false);

        // Reports the status from the caller's read, which the guarded update leaves unchanged.
        return applied
            ? new(TransferVerdict.Applied, transfer.Uid, transfer.DocumentNumber, transfer.Status, lines.Count)
            : new(TransferVerdict.RefusedRaced, Guid.Empty, "", TransferStatus.InTransit, 0);
    }

    /// <summary>Cancels an unshipped transfer with a recorded reason.</summary>
    public async Task<TransferOutcome> CancelAsync(Guid actorUid,
                                                   StockTransfer transfer,
                                                   string reason,
                                                   CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        // A blank or whitespace-only reason is refused before any write.
        if (string.IsNullOrWhiteSpace(reason))
            return new(TransferVerdict.RefusedNoReason, Guid.Empty, "", TransferStatus.InTransit, 0);

        var cancelledAt = clock.Effective;
        cancellationToken.ThrowIfCancellationRequested();
        var applied = await writer.Submit(connection =>
        {
            // The new status is written as its integer literal, and the guard lists the statuses
            // TransferLifecycle allows before Cancelled. A document already past them is left
            // untouched, and the call reports a race.
            SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                UPDATE transfer_document
                   SET status = {(int)TransferStatus.Cancelled},
                       cancelled_by_uid = ?2,
                       cancelled_at_utc = ?3,
                       cancellation_reason = ?4
                 WHERE uid = ?1 AND status IN ({StatusesThatPermit(TransferStatus.Cancelled)});
                """), statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, transfer.Uid);
                SecurityRowStamp.BindUid(statement, 2, actorUid);
                // Stored as Unix seconds, like every time this class writes.
                raw.sqlite3_bind_int64(statement, 3, cancelledAt.ToUnixTimeSeconds());
                raw.sqlite3_bind_text(statement, 4, reason);
            });
            // At least one changed row means the guarded update matched.
            return raw.sqlite3_changes(connection.Handle) > 0;
        }, CancellationToken.None).ConfigureAwait(false);

        return applied
            ? new(TransferVerdict.Applied, transfer.Uid, transfer.DocumentNumber, TransferStatus.Cancelled, 0)
            : new(TransferVerdict.RefusedRaced, Guid.Empty, "", TransferStatus.InTransit, 0);
    }

    /// <summary>Approves a transfer that awaits approval.</summary>
    public async Task<TransferOutcome> ApproveAsync(Guid approverUid,
                                                    StockTransfer transfer,
                                                    Guid? ruleUid,
                                                    CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transfer);

        var approvedAt = clock.Effective;
        cancellationToken.ThrowIfCancellationRequested();
        var applied = await writer.Submit(connection =>
        {
            // Guarded on the statuses that may precede Approved; the approver, time and rule are
            // written together with the status in one statement.
            SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                UPDATE transfer_document
                   SET status = {(int)TransferStatus.Approved},
                       approver_uid = ?2,
                       approved_at_utc = ?3,
                       approval_rule_uid = ?4
                 WHERE uid = ?1 AND status IN ({StatusesThatPermit(TransferStatus.Approved)});
                """), statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, transfer.Uid);
                SecurityRowStamp.BindUid(statement, 2, approverUid);
                raw.sqlite3_bind_int64(statement, 3, approvedAt.ToUnixTimeSeconds());
                // Without a rule uid, the rule column is set to NULL, replacing any earlier value.
                if (ruleUid is { } uid)
                    SecurityRowStamp.BindUid(statement, 4, uid);
                else
                    raw.sqlite3_bind_null(statement, 4);
            });
            return raw.sqlite3_changes(connection.Handle) > 0;
        }, CancellationToken.None).ConfigureAwait(false);

        // A document that left the approvable statuses reports a race and keeps its values.
        return applied
            ? new(TransferVerdict.Applied, transfer.Uid, transfer.DocumentNumber,
                TransferStatus.Approved, 0)
            : new(TransferVerdict.RefusedRaced, Guid.Empty, "", TransferStatus.InTransit, 0);
    }

    /// <summary>
    /// Dispatches a raised transfer: each dispatched line's issue and in-transit receipt land in one
    /// ledger transaction together with the document's status change, and lines left out of the
    /// dispatch are dropped. A serialised line's unit must still be held at the
    /// source location.
    /// </summary>
    public async Task<TransferOutcome> DispatchPreparedAsync(Guid actorUid,
                                                             Guid? registerUid,
                                                             Guid inTransitLocationUid,
                                                             StockTransfer transfer,
                                                             DispatchPreparedTransfer request,
                                                             Guid? approverUid,
                                                             Guid? ruleUid,
                                                             CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        ArgumentNullException.ThrowIfNull(request);

        // Request lines are matched to the transfer's lines by uid. An unknown uid, or a quantity
        // that is unspecified or not positive, refuses with RefusedNoLines before any write.
        var originals = transfer.Lines.ToDictionary(line => line.Uid);
        var movements = new List<StockMovementRequest>(request.Lines.Count * 2);
        var loaded = new List<LoadedLine>(request.Lines.Count);
        var measured = new Dictionary<Guid, StockedProduct>();
        foreach (var each in request.Lines)
        {
            if (!originals.TryGetValue(each.LineUid, out var original))
                return new(TransferVerdict.RefusedNoLines, Guid.Empty, "", TransferStatus.InTransit, 0);
            if (!each.Dispatched.IsSpecified || each.Dispatched.ScaledUnits <= 0)
                return new(TransferVerdict.RefusedNoLines, Guid.Empty, "", TransferStatus.InTransit, 0);
            // Unlike a direct dispatch, no serial-capture expansion runs here; the line's stored
            // unit, if any, is moved as it stands.
            if (products.Find(original.ProductUid) is not { } product)
                return new(TransferVerdict.RefusedUnknownProduct, Guid.Empty, "", TransferStatus.InTransit, 0);
            // A serialised line moves its one unit as exactly one base unit of the product.
            if (original.SerialUid is not null && each.Dispatched.ToBase().ToDecimal() != 1)
                return new(TransferVerdict.RefusedSerial, default, "", TransferStatus.InTransit, 0, original.ProductUid);
            // Kept for the shortfall check inside the transaction.
            measured[original.ProductUid] = product;
            // A batch given on the request replaces the line's batch, both for the movement and
            // for the stored line.
            var (issue, produce) = StockMovementRequest.TransferPair(
                original.ProductUid, transfer.SourceLocationUid, inTransitLocationUid,
                each.Dispatched, transfer.Uid, ids.NewId(), each.BatchUid ?? original.BatchUid);
            (issue, produce) = WithUnit(issue, produce, original.SerialUid);
            // The cost is read at the source outside the transaction, falling back to the default
            // purchase cost when the position is unspecified.
            var position = positions.At(original.ProductUid, transfer.SourceLocationUid, product.BaseUnit);
            Money? averageCost = position.IsSpecified ? position.AverageUnitCost : null;
            movements.Add(issue);
            movements.Add(produce with { UnitCost = averageCost ?? product.DefaultPurchaseCostPerBaseUnit });
            // Holds what the line row is rewritten with, plus the product and unit for the unit
            // checks.
            loaded.Add(new(original.Uid, each.Dispatched, each.BatchUid ?? original.BatchUid,
                averageCost ?? product.DefaultPurchaseCostPerBaseUnit,
                original.ProductUid, original.SerialUid));
        }

        // Reached only when the request names no lines.
        if (movements.Count == 0)
            return new(TransferVerdict.RefusedNoLines, Guid.Empty, "", TransferStatus.InTransit, 0);

        // Lines of the transfer missing from this set are deleted in the same write.
        var dispatchedLineUids = loaded.Select(line => line.LineUid).ToHashSet();
        var policy = negativeStock?.Invoke() ?? NegativeStockPolicy.Allowed;
        var operation = journal.Open(deviceOrdinal, OplogEntityKind.StockedProductTransfer, clock.Effective);
        var eventUid = ids.NewId();

        try
        {
            await stock.AppendAsync(
                new StockMovementContext(actorUid, registerUid),
                movements,
                finalise: (connection, instant) =>
                {
                    // The status update runs first in the transaction. If the document is no
                    // longer in a status that may precede InTransit, nothing changes and a race is
                    // thrown before any stock check, so a lost race is never reported as a
                    // shortage.
                    SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                        UPDATE transfer_document
                           SET status = {(int)TransferStatus.InTransit},
                               in_transit_location_uid = ?2,
                               dispatched_by_uid = ?3,
                               dispatched_at_utc = ?4,
                               dispatched_business_day = ?5,
                               approver_uid = COALESCE(?6, approver_uid),
                               approved_at_utc = COALESCE(?7, approved_at_utc),
                               approval_rule_uid = COALESCE(?8, approval_rule_uid)
                         WHERE uid = ?1
                           AND status IN ({StatusesThatPermit(TransferStatus.InTransit)});
                        """), statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, transfer.Uid);
                        SecurityRowStamp.BindUid(statement, 2, inTransitLocationUid);
                        SecurityRowStamp.BindUid(statement, 3, actorUid);
                        raw.sqlite3_bind_int64(statement, 4, instant.Timestamps.OccurredAtUtc.ToUnixTimeSeconds());
                        raw.sqlite3_bind_int(statement, 5, instant.BusinessDay.DayNumber);
                        // COALESCE keeps the existing approval values when these are NULL. The
                        // approval time is set to the dispatch time only when an approver is given
                        // here.
                        BindOptionalUid(statement, 6, approverUid);
                        if (approverUid is not null)
                            raw.sqlite3_bind_int64(statement, 7,
                                instant.Timestamps.OccurredAtUtc.ToUnixTimeSeconds());
                        else
                            raw.sqlite3_bind_null(statement, 7);
                        BindOptionalUid(statement, 8, ruleUid);
                    });
                    // No changed row means another writer moved the document first.
                    if (raw.sqlite3_changes(connection.Handle) == 0)
                        throw new TransferRaceException(transfer.Uid);

                    // Stock and units are checked after the status claim, on the same connection.
                    EnsureSourceCovers(connection, movements, measured, policy);
                    EnsureUnitsAt(connection, loaded.Select(each => (each.ProductUid, each.SerialUid)),
                        transfer.SourceLocationUid);

                    var rows = new List<FinalisationRow>(transfer.Lines.Count);
                    foreach (var each in loaded)
                    {
                        // Overwrites the dispatched quantity, batch and cost; the requested
                        // quantity stays as raised.
                        rows.Add(DispatchLineRow(each));
                        if (each.SerialUid is { } dispatchedSerialUid)
                            rows.Add(SqliteSerialStore.LocationRow(dispatchedSerialUid,
                                inTransitLocationUid));
                    }

                    // Lines left out of the dispatch are removed, so the dispatched document holds
                    // only what moved.
                    foreach (var existing in transfer.Lines)
                        if (!dispatchedLineUids.Contains(existing.Uid))
                            rows.Add(DeleteLineRow(existing.Uid));

                    // Uses the number given when the transfer was raised.
                    rows.Add(TransferReplication.EventRow(eventUid, transfer.Uid, 1, transfer.DocumentNumber,
                        this.branchUid, actorUid, instant, deviceOrdinal, operation.Key.Value));
                    return rows;
                },
                postCommit: (connection, instant, _) =>
                {
                    TransferReplication.Queue(connection, oplog, ids, operation, eventUid,
                        instant.Timestamps.OccurredAtUtc, deviceOrdinal);
                    return [];
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (TransferRaceException)
        {
            journal.Abandon(operation, clock.Effective);
            return new(TransferVerdict.RefusedRaced, Guid.Empty, "", TransferStatus.InTransit, 0);
        }
        catch (TransferStockShortException @short)
        {
            journal.Abandon(operation, clock.Effective);
            return new(TransferVerdict.RefusedStockShort, Guid.Empty, "", TransferStatus.InTransit, 0,
                @short.ProductUid, @short.Available, @short.BatchUid);
        }
        catch (TransferSerialException fault)
        {
            journal.Abandon(operation, clock.Effective);
            return new(fault.VariantMoved ? TransferVerdict.RefusedDeviceVariantMoved : TransferVerdict.RefusedSerial,
                Guid.Empty, "", TransferStatus.InTransit, 0, fault.ProductUid);
        }

        // The count is of dispatched lines.
        return new(TransferVerdict.Applied, transfer.Uid, transfer.DocumentNumber, TransferStatus.InTransit,
            loaded.Count);
    }

    /// <summary>
    /// Throws when what the source location has on hand no longer covers the issues about to be
    /// written.
    /// </summary>
    private static void EnsureSourceCovers(DatastoreConnection connection,
                                           IReadOnlyList<StockMovementRequest> movements,
                                           IReadOnlyDictionary<Guid, StockedProduct> measured,
                                           NegativeStockPolicy policy)
    {
        // The place is judged by the policy first. A batch never goes below zero whatever the policy,
        // so a take past its batch is then refused with what the batch holds, naming it.
        if (StockAvailability.FirstShortfallWithin(connection, movements, measured, policy, false) is { } shortfall)
            throw new TransferStockShortException(shortfall.ProductUid, shortfall.Available);
        // A batch shortfall's MovementIndex counts within this filtered list, which is why the
        // batch uid is read from it rather than from movements.
        List<StockMovementRequest> batched = [.. movements.Where(each => each.BatchUid is not null)];
        // Always run as Blocked with the flag set, whatever the configured policy.
        if (StockAvailability.FirstShortfallWithin(connection, batched, measured, NegativeStockPolicy.Blocked, true) is { } lot)
            throw new TransferStockShortException(lot.ProductUid, lot.Available, batched[lot.MovementIndex].BatchUid);
    }

    /// <summary>
    /// A serialised unit that is no longer where the dispatch expects it, or that now belongs to another
    /// product; the refusal names the product so the screen can say which line went wrong.
    /// </summary>
    private sealed class TransferSerialException(Guid productUid, bool variantMoved) : InvalidOperationException
    {
        public Guid ProductUid { get; } = productUid;

        /// <summary>
        /// True when the unit belongs to another product; false when it cannot be read, is not in
        /// stock or is not at the source.
        /// </summary>
        public bool VariantMoved { get; } = variantMoved;
    }

    /// <summary>
    /// A request line as dispatched: the values written to its row, with its product and unit for
    /// the checks.
    /// </summary>
    private sealed record LoadedLine(Guid LineUid,
                                     Quantity Dispatched,
                                     Guid? BatchUid,
                                     Money? UnitCost,
                                     Guid ProductUid,
                                     Guid? SerialUid);

    /// <summary>
    /// What the source location has on hand no longer covers the issue this dispatch was about to
    /// make.
    /// </summary>
    private sealed class TransferStockShortException(Guid productUid, Quantity available, Guid? batchUid = null)
        : InvalidOperationException
    {
        public Guid ProductUid { get; } = productUid;

        public Quantity Available { get; } = available;

        /// <summary>
        /// Set only when the batch check fails, naming the batch that fell short.
        /// </summary>
        public Guid? BatchUid { get; } = batchUid;
    }

    /// <summary>
    /// The document moved out of the status this write expects between the screen's read and the
    /// write.
    /// </summary>
    private sealed class TransferRaceException(Guid transferUid)
        : InvalidOperationException(FormattableString.Invariant(
            $"Transfer {transferUid:N} was moved out of a dispatchable status by another terminal (X-DUP-05)."))
    {
    }

    /// <summary>
    /// A line as inserted by a direct dispatch, a raise or an amend, numbered from 1 in expanded
    /// order and priced at the source's average cost or the default purchase cost.
    /// </summary>
    private sealed record StoredLine(Guid Uid,
                                     int LineNo,
                                     Guid ProductUid,
                                     string ProductName,
                                     Quantity Quantity,
                                     Money? UnitCost,
                                     Guid? BatchUid,
                                     Guid? SerialUid = null);

    /// <summary>
    /// Received is the line's cumulative received quantity, not this receipt's alone; Outstanding
    /// is zero after a write-off.
    /// </summary>
    private sealed record ReceivedLine(Guid LineUid,
                                       Quantity Received,
                                       string? DiscrepancyReason,
                                       Quantity Outstanding);

    /// <summary>
    /// One entry per movement: a plain line at its requested quantity, or one serialised unit at
    /// one base unit.
    /// </summary>
    private sealed record Moving(Guid ProductUid,
                                 StockedProduct Product,
                                 Quantity Quantity,
                                 Guid? BatchUid,
                                 Guid? SerialUid);

    /// <summary>
    /// The statuses a transfer may move to <paramref name="to"/> from, taken from
    /// <c>TransferLifecycle.Precursors</c> so the writers' conditions follow the lifecycle.
    /// </summary>
    private static string StatusesThatPermit(TransferStatus to)
        => string.Join(",", TransferLifecycle.Precursors(to).Select(status => ((int)status).ToString(
            System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Built on each read from every TransferStatus value that TransferLifecycle.CanAmend accepts,
    /// as comma-separated integers for an SQL IN list.
    /// </summary>
    private static string AmendableStatuses
        => string.Join(",", Enum.GetValues<TransferStatus>().Where(TransferLifecycle.CanAmend).Select(
            status => ((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Binds NULL when no uid is given.
    /// </summary>
    private static void BindOptionalUid(sqlite3_stmt statement, int index, Guid? uid)
    {
        if (uid is { } value)
            SecurityRowStamp.BindUid(statement, index, value);
        else
            raw.sqlite3_bind_null(statement, index);
    }

    /// <summary>
    /// No register is passed, so the series is chosen for the branch alone.
    /// </summary>
    private NumberingSeriesDefinition? ResolveSeries()
        => NumberingSeriesResolver.Resolve(series, NumberedDocumentType.StockTransfer, branchUid, registerUid: null);

    /// <summary>
    /// Expands the lines like TryExpand, then adds a fresh line uid, a line number, the product
    /// name and the cost to each entry for a raise or an amend.
    /// </summary>
    private bool TryResolveLines(IReadOnlyList<TransferLineRequest> requests,
                                 Guid sourceLocationUid,
                                 out List<StoredLine> lines,
                                 out TransferOutcome refusal)
    {
        // Assigned before expansion, so the out list is empty rather than null on a refusal.
        lines = new List<StoredLine>(requests.Count);
        if (!TryExpand(requests, sourceLocationUid, out var moving, out refusal))
            return false;

        refusal = default;
        foreach (var each in moving)
        {
            var product = each.Product;
            // Cost read at the source in the base unit, outside any transaction.
            var position = positions.At(each.ProductUid, sourceLocationUid, product.BaseUnit);
            Money? averageCost = position.IsSpecified ? position.AverageUnitCost : null;
            lines.Add(new(ids.NewId(), lines.Count + 1, each.ProductUid, names.NameOf(each.ProductUid),
                each.Quantity, averageCost ?? product.DefaultPurchaseCostPerBaseUnit, each.BatchUid,
                each.SerialUid));
        }
        return true;
    }

    /// <summary>
    /// Resolves each requested line against the product's serial capture: a
    /// serialised product moves one unit per movement, every other product one movement at the asked
    /// quantity, and anything that cannot be satisfied is refused before a connection is taken.
    /// </summary>
    private bool TryExpand(IReadOnlyList<TransferLineRequest> requests,
                           Guid sourceLocationUid,
                           out List<Moving> moving,
                           out TransferOutcome refusal)
    {
        moving = new List<Moving>(requests.Count);
        refusal = default;

        // Shared by all request lines, so a unit named on two lines of one request is refused.
        var claimedUnits = new HashSet<Guid>();
        foreach (var each in requests)
        {
            if (products.Find(each.ProductUid) is not { } product)
            {
                refusal = new(TransferVerdict.RefusedUnknownProduct, Guid.Empty, "",
                    TransferStatus.InTransit, 0);
                return false;
            }
            // An unspecified or non-positive quantity refuses with RefusedNoLines.
            if (!each.Quantity.IsSpecified || each.Quantity.ScaledUnits <= 0)
            {
                refusal = new(TransferVerdict.RefusedNoLines, Guid.Empty, "",
                    TransferStatus.InTransit, 0);
                return false;
            }

            // A null unit list counts as empty.
            var units = each.SerialUids ?? [];
            switch (product.SerialCaptureMode)
            {
                // A product without serial capture may not name any units.
                case SerialCaptureMode.Off:
                    if (units.Count > 0)
                    {
                        refusal = new(TransferVerdict.RefusedSerial, default, "",
                            TransferStatus.InTransit, 0, each.ProductUid);
                        return false;
                    }
                    moving.Add(new(each.ProductUid, product, each.Quantity, each.BatchUid, null));
                    break;
                // Every other capture mode treats the line as a set of units.
                default:
                    // The units must be present and distinct, their count must equal the quantity
                    // in base units, and a serial store must be configured. A quantity that
                    // converts to 12 base units needs 12 units; 3 units against 2 base units are
                    // refused.
                    if (units.Count == 0 || units.Distinct().Count() != units.Count
                        || each.Quantity.ToBase().ToDecimal() != units.Count || serials is null)
                    {
                        refusal = new(TransferVerdict.RefusedSerial, default, "",
                            TransferStatus.InTransit, 0, each.ProductUid);
                        return false;
                    }
                    // Each unit moves as exactly one base unit, whatever unit the request was
                    // entered in.
                    var oneUnit = Quantity.FromDecimal(1, product.BaseUnit);
                    foreach (var serialUid in units)
                    {
                        // Each unit must not be claimed already, must exist, must belong to this
                        // product, must be in stock and must sit at the source. These reads come
                        // from the serial store before any transaction.
                        if (!claimedUnits.Add(serialUid)
                            || serials.Find(serialUid) is not { } serial
                            || serial.ProductUid != each.ProductUid
                            || serial.State != SerialState.InStock
                            || serial.LocationUid != sourceLocationUid)
                        {
                            refusal = new(TransferVerdict.RefusedSerial, default, "",
                                TransferStatus.InTransit, 0, each.ProductUid);
                            return false;
                        }
                        // Every unit of the line shares the line's batch.
                        moving.Add(new(each.ProductUid, product, oneUnit, each.BatchUid, serialUid));
                    }
                    break;
            }
        }
        return true;
    }

    /// <summary>
    /// Stamps both legs of a serialised line's movement with the same unit; the
    /// legs of a line without a unit pass through unchanged.
    /// </summary>
    private static (StockMovementRequest Issue, StockMovementRequest Receipt) WithUnit(
        StockMovementRequest issue, StockMovementRequest receipt, Guid? serialUid)
        => serialUid is not { } serial
            ? (issue, receipt)
            : (issue with { SerialUid = serial }, receipt with { SerialUid = serial });

    /// <summary>
    /// Every unit a leg names is held at the location it leaves from and still belongs to the line's
    /// product.
    /// </summary>
    private static void EnsureUnitsAt(TalroVia.Persistence.Engine.DatastoreConnection connection,
                                      IEnumerable<(Guid ProductUid, Guid? SerialUid)> units,
                                      Guid sourceLocationUid)
    {
        // Entries without a unit are skipped. A unit whose state or location cannot be read, or
        // that is not in stock at the source, fails first; the product check runs only when that
        // passes.
        foreach (var (productUid, serialUid) in units)
        {
            if (serialUid is { } chosen
                && (SqliteSerialStore.StateWithin(connection, chosen) is not
                        ({ } state, { } location)
                    || state != SerialState.InStock || location != sourceLocationUid))
                throw new TransferSerialException(productUid, false);
            if (serialUid is { } dispatched && ProductMovedOn(connection, dispatched, productUid))
                throw new TransferSerialException(productUid, true);
        }
    }

    /// <summary>
    /// Whether the unit now belongs to a product other than the line's.
    /// </summary>
    private static bool ProductMovedOn(TalroVia.Persistence.Engine.DatastoreConnection connection,
                                       Guid serialUid,
                                       Guid lineProductUid)
        => SqliteSerialStore.ProductWithin(connection, serialUid) is { } productUid
           && productUid != lineProductUid;

    /// <summary>
    /// Every unit a receipt line receives still belongs to the line's own product,
    /// the same check <see cref="EnsureUnitsAt"/> makes before a dispatch's movements land.
    /// </summary>
    private static void EnsureReceivedUnitsAreTheirLinesProduct(
        TalroVia.Persistence.Engine.DatastoreConnection connection,
        StockTransfer transfer,
        IReadOnlyList<ReceivedLine> updates)
    {
        // Only the product is checked here, not the unit's location or state.
        foreach (var update in updates)
        {
            // Single throws if the update's line is missing from the transfer or appears more than
            // once.
            var line = transfer.Lines.Single(each => each.Uid == update.LineUid);
            if (line.SerialUid is { } serialUid && ProductMovedOn(connection, serialUid, line.ProductUid))
                throw new TransferSerialException(line.ProductUid, true);
        }
    }

    /// <summary>
    /// Builds the document row for a raised transfer: no in-transit location and no approval,
    /// dispatch, receipt or cancellation values yet, with this branch as both source and
    /// destination branch.
    /// </summary>
    private TalroVia.Persistence.Finalisation.FinalisationRow PendingDocumentRow(
        Guid transferUid, TalroVia.Core.Numbering.NumberAllocation allocation, Guid seriesUid,
        Guid actorUid, NewTransferDocument request, TransferStatus status, DateTimeOffset raisedAt,
        DateOnly businessDay)
        => new("""
            INSERT INTO transfer_document
              (uid, document_number, series_uid, business_number,
               source_branch_uid, source_location_uid,
               destination_branch_uid, destination_location_uid, in_transit_location_uid,
               status, reference, note,
               requested_by_uid, requested_at_utc, requested_business_day,
               approver_uid, approved_at_utc, approval_rule_uid,
               dispatched_by_uid, dispatched_at_utc, dispatched_business_day,
               received_by_uid, received_at_utc, received_business_day,
               cancelled_by_uid, cancelled_at_utc, cancellation_reason,
               sys_clock_utc, time_confidence, device_ordinal)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, NULL, ?9, ?10, ?11,
                    ?12, ?13, ?14, NULL, NULL, NULL, NULL, NULL, NULL,
                    NULL, NULL, NULL, NULL, NULL, NULL, ?15, ?16, ?17);
            """, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, transferUid);
            raw.sqlite3_bind_text(statement, 2, allocation.DocumentNumber);
            SecurityRowStamp.BindUid(statement, 3, seriesUid);
            raw.sqlite3_bind_int64(statement, 4, allocation.Number);
            SecurityRowStamp.BindUid(statement, 5, branchUid);
            SecurityRowStamp.BindUid(statement, 6, request.SourceLocationUid);
            SecurityRowStamp.BindUid(statement, 7, branchUid);
            SecurityRowStamp.BindUid(statement, 8, request.DestinationLocationUid);
            raw.sqlite3_bind_int(statement, 9, (int)status);
            raw.sqlite3_bind_text(statement, 10, request.Reference ?? string.Empty);
            raw.sqlite3_bind_text(statement, 11, request.Note ?? string.Empty);
            // The requester columns are filled only for destination-origin requests.
            if (request.Origin == TransferOrigin.Destination)
            {
                SecurityRowStamp.BindUid(statement, 12, actorUid);
                raw.sqlite3_bind_int64(statement, 13, raisedAt.ToUnixTimeSeconds());
                raw.sqlite3_bind_int(statement, 14, businessDay.DayNumber);
            }
            else
            {
                raw.sqlite3_bind_null(statement, 12);
                raw.sqlite3_bind_null(statement, 13);
                raw.sqlite3_bind_null(statement, 14);
            }
            // Records the system clock rather than the effective time, beside the confidence
            // current at this insert.
            raw.sqlite3_bind_int64(statement, 15, clock.SystemUtc.ToUnixTimeSeconds());
            raw.sqlite3_bind_int(statement, 16, (int)confidence());
            raw.sqlite3_bind_int(statement, 17, deviceOrdinal);
        });

    /// <summary>
    /// Rewrites a line at dispatch with its base scaled quantity, batch and cost; a missing cost is
    /// stored as NULL.
    /// </summary>
    private static FinalisationRow DispatchLineRow(LoadedLine line)
        => new("""
            UPDATE transfer_line
               SET dispatched_qty_e6 = ?1, batch_uid = ?2, unit_cost_e4 = ?3
             WHERE uid = ?4;
            """, statement =>
        {
            raw.sqlite3_bind_int64(statement, 1, line.Dispatched.ToBase().ScaledUnits);
            BindOptionalUid(statement, 2, line.BatchUid);
            if (line.UnitCost is { } unitCost)
                raw.sqlite3_bind_int64(statement, 3, unitCost.ScaledUnits);
            else
                raw.sqlite3_bind_null(statement, 3);
            SecurityRowStamp.BindUid(statement, 4, line.LineUid);
        });

    /// <summary>
    /// Removes one line by uid.
    /// </summary>
    private static FinalisationRow DeleteLineRow(Guid lineUid)
        => new("DELETE FROM transfer_line WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, lineUid));

    /// <summary>
    /// Inserts a directly dispatched document already in transit, with the dispatch time and
    /// business day taken from the instant. Placeholders ?19 to ?21 are bound to the approval
    /// columns listed earlier in the statement, and the receipt columns are NULL.
    /// </summary>
    private FinalisationRow DocumentRow(Guid transferUid,
                                        TalroVia.Core.Numbering.NumberAllocation allocation,
                                        Guid seriesUid,
                                        Guid actorUid,
                                        Guid inTransitLocationUid,
                                        NewTransfer request,
                                        StockMovementInstant instant)
        => new("""
            INSERT INTO transfer_document
              (uid, document_number, series_uid, business_number,
               source_branch_uid, source_location_uid,
               destination_branch_uid, destination_location_uid, in_transit_location_uid,
               status, reference, note, dispatched_by_uid, received_by_uid, approver_uid,
               approved_at_utc, approval_rule_uid,
               dispatched_at_utc, dispatched_business_day, received_at_utc,
               received_business_day, sys_clock_utc, time_confidence, device_ordinal)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, NULL, ?19,
                    ?20, ?21, ?14, ?15, NULL, NULL, ?16, ?17, ?18);
            """, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, transferUid);
            raw.sqlite3_bind_text(statement, 2, allocation.DocumentNumber);
            SecurityRowStamp.BindUid(statement, 3, seriesUid);
            raw.sqlite3_bind_int64(statement, 4, allocation.Number);
            SecurityRowStamp.BindUid(statement, 5, branchUid);
            SecurityRowStamp.BindUid(statement, 6, request.SourceLocationUid);
            SecurityRowStamp.BindUid(statement, 7, branchUid);
            SecurityRowStamp.BindUid(statement, 8, request.DestinationLocationUid);
            SecurityRowStamp.BindUid(statement, 9, inTransitLocationUid);
            raw.sqlite3_bind_int(statement, 10, (int)TransferStatus.InTransit);
            raw.sqlite3_bind_text(statement, 11, request.Reference ?? string.Empty);
            raw.sqlite3_bind_text(statement, 12, request.Note ?? string.Empty);
            SecurityRowStamp.BindUid(statement, 13, actorUid);
            raw.sqlite3_bind_int64(statement, 14, instant.Timestamps.OccurredAtUtc.ToUnixTimeSeconds());
            raw.sqlite3_bind_int(statement, 15, instant.BusinessDay.DayNumber);
            raw.sqlite3_bind_int64(statement, 16, instant.Timestamps.SystemClockUtc.ToUnixTimeSeconds());
            // The confidence comes from the instant here, not from the delegate.
            raw.sqlite3_bind_int(statement, 17, (int)instant.Timestamps.Confidence);
            raw.sqlite3_bind_int(statement, 18, deviceOrdinal);
            BindOptionalUid(statement, 19, request.ApproverUid);
            if (request.ApproverUid is not null)
                raw.sqlite3_bind_int64(statement, 20, instant.Timestamps.OccurredAtUtc.ToUnixTimeSeconds());
            else
                raw.sqlite3_bind_null(statement, 20);
            BindOptionalUid(statement, 21, request.ApprovalRuleUid);
        });

    /// <summary>
    /// The two statements differ only in which quantity column takes ?8: dispatched for a direct
    /// dispatch, requested otherwise.
    /// </summary>
    private static FinalisationRow LineRow(Guid transferUid, StoredLine line, bool dispatched)
        => new(dispatched ? """
                INSERT INTO transfer_line
                  (uid, document_uid, line_no, product_uid, product_name, unit_name,
                   unit_precision, batch_uid, serial_uid, requested_qty_e6,
                   dispatched_qty_e6, received_qty_e6, discrepancy_reason, unit_cost_e4)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?10, ?11, NULL, ?8, NULL, NULL, ?9);
                """ : """
                INSERT INTO transfer_line
                  (uid, document_uid, line_no, product_uid, product_name, unit_name,
                   unit_precision, batch_uid, serial_uid, requested_qty_e6,
                   dispatched_qty_e6, received_qty_e6, discrepancy_reason, unit_cost_e4)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?10, ?11, ?8, NULL, NULL, NULL, ?9);
                """, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, line.Uid);
            SecurityRowStamp.BindUid(statement, 2, transferUid);
            raw.sqlite3_bind_int(statement, 3, line.LineNo);
            SecurityRowStamp.BindUid(statement, 4, line.ProductUid);
            raw.sqlite3_bind_text(statement, 5, line.ProductName);
            // The code and decimal places of the entered unit are stored, while ?8 holds the
            // quantity converted to base scaled units.
            raw.sqlite3_bind_text(statement, 6, line.Quantity.Unit.Code);
            raw.sqlite3_bind_int(statement, 7, line.Quantity.Unit.DecimalPlaces);
            raw.sqlite3_bind_int64(statement, 8, line.Quantity.ToBase().ScaledUnits);
            if (line.UnitCost is { } unitCost)
                raw.sqlite3_bind_int64(statement, 9, unitCost.ScaledUnits);
            else
                raw.sqlite3_bind_null(statement, 9);
            // Binds NULL for a line without a batch, as BindOptionalUid does.
            if (line.BatchUid is { } batchUid)
                SecurityRowStamp.BindUid(statement, 10, batchUid);
            else
                raw.sqlite3_bind_null(statement, 10);
            BindOptionalUid(statement, 11, line.SerialUid);
        });

    /// <summary>
    /// Not guarded on status; callers run EnsureReceiptStillApplies earlier in the same
    /// transaction.
    /// </summary>
    private static FinalisationRow CloseDocumentRow(Guid transferUid,
                                                    Guid actorUid,
                                                    TransferStatus status,
                                                    DateTimeOffset receivedAt,
                                                    DateOnly businessDay)
        => new("""
            UPDATE transfer_document
               SET status = ?1, received_by_uid = ?2, received_at_utc = ?3,
                   received_business_day = ?4
             WHERE uid = ?5;
            """, statement =>
        {
            raw.sqlite3_bind_int(statement, 1, (int)status);
            SecurityRowStamp.BindUid(statement, 2, actorUid);
            raw.sqlite3_bind_int64(statement, 3, receivedAt.ToUnixTimeSeconds());
            raw.sqlite3_bind_int(statement, 4, businessDay.DayNumber);
            SecurityRowStamp.BindUid(statement, 5, transferUid);
        });

    /// <summary>
    /// Writes the cumulative received base quantity and stores a blank reason as NULL; Outstanding
    /// is not written by this row.
    /// </summary>
    private static FinalisationRow UpdateLineRow(ReceivedLine update)
        => new("""
            UPDATE transfer_line
               SET received_qty_e6 = ?1, discrepancy_reason = ?2
             WHERE uid = ?3;
            """, statement =>
        {
            raw.sqlite3_bind_int64(statement, 1, update.Received.ToBase().ScaledUnits);
            if (string.IsNullOrWhiteSpace(update.DiscrepancyReason))
                raw.sqlite3_bind_null(statement, 2);
            else
                raw.sqlite3_bind_text(statement, 2, update.DiscrepancyReason);
            SecurityRowStamp.BindUid(statement, 3, update.LineUid);
        });

    /// <summary>
    /// Compares the stored document and lines with the caller's read: the status must still allow
    /// Received, and each updated line's received quantity must equal what the caller saw.
    /// </summary>
    private static void EnsureReceiptStillApplies(DatastoreConnection connection,
                                                  StockTransfer transfer, IReadOnlyList<ReceivedLine> updates)
    {
        // count(*) returns one row, which holds zero when the document is missing or in another
        // status.
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT count(*) FROM transfer_document WHERE uid = ?1 AND status IN ("
            + StatusesThatPermit(TransferStatus.Received) + ");");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, transfer.Uid);
            // A step that yields no row is treated the same as a zero count.
            if (!SqliteCall.Step(statement, connection.Handle) || raw.sqlite3_column_int(statement, 0) == 0)
                throw new TransferRaceException(transfer.Uid);
        }
        finally { raw.sqlite3_finalize(statement); }

        foreach (var update in updates)
        {
            // The caller's received quantity in base scaled units, or 0 when none. COALESCE makes
            // a stored NULL read as 0, so a line never received matches. If another terminal
            // recorded 4 meanwhile, the stored 4 against the expected 0 raises the race.
            var expected = transfer.Lines.Single(each => each.Uid == update.LineUid).Received?.ToBase()
                                                                .ScaledUnits ?? 0;
            // A statement is prepared and finalized for each line.
            statement = SqliteCall.PrepareForRead(connection.Handle,
                "SELECT COALESCE(received_qty_e6, 0) FROM transfer_line WHERE uid = ?1;");
            try
            {
                SecurityRowStamp.BindUid(statement, 1, update.LineUid);
                if (!SqliteCall.Step(statement, connection.Handle)
                    || raw.sqlite3_column_int64(statement, 0) != expected)
                    throw new TransferRaceException(transfer.Uid);
            }
            finally { raw.sqlite3_finalize(statement); }
        }
    }

    /// <summary>
    /// Runs the same statement as CloseDocumentRow straight away, for the movement-free receipt.
    /// </summary>
    private static void CloseDocument(DatastoreConnection connection,
                                      Guid transferUid,
                                      Guid actorUid,
                                      TransferStatus status,
                                      DateTimeOffset receivedAt,
                                      DateOnly businessDay)
    {
        var row = CloseDocumentRow(transferUid, actorUid, status, receivedAt, businessDay);
        SecurityRowStamp.Execute(connection, row.Sql, row.Bind);
    }

    /// <summary>
    /// Runs the same statement as UpdateLineRow straight away, for the movement-free receipt.
    /// </summary>
    private static void UpdateLine(DatastoreConnection connection, ReceivedLine update)
    {
        var row = UpdateLineRow(update);
        SecurityRowStamp.Execute(connection, row.Sql, row.Bind);
    }
}
