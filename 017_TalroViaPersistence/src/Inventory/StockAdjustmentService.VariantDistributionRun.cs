/*
 * Checks a request to split a variant-bearing parent product's stock into its variants, then
 * writes it as one adjustment document per touched location inside a single stock append. Cheap
 * request checks come first: client key, note length, emptiness, the parent and the held serials.
 * A replay lookup by client key and location follows, then the serial-capture rule, the numbering
 * series, and a read-side resolution judged against the request. Quantity moves and serial moves
 * each become a paired parent-out and variant-in movement and paired lines in their location's
 * share. The append callbacks add new lots, numbered documents, unit rows, replication entries and
 * ledger rows, and journal operations opened per location are abandoned on a refusal or a
 * constraint conflict.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Auditing;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Sync;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The single write path for stock adjustments.
/// </summary>
public sealed partial class StockAdjustmentService : IAdjustmentWriter, IDeviceCostCorrector, IVariantStockDistributor, IDeviceVariantWriter, IEarlierVariantSplitPublisher, IWritesAuditWithinTransaction
{
    // SQLite's constraint-violation result code.
    private const int Constraint = 19;

    /// <summary>
    /// One distribution, whole: the per-location adjustment documents and their
    /// movements are written in one transaction.
    /// </summary>
    public async Task<VariantStockDistributionWrite> PerformVariantDistributionAsync(VariantStockDistribution request, Guid actorUid, Guid? registerUid, CancellationToken cancellationToken)
    {
        // A null request throws. Every other invalid input returns a verdict whose remaining
        // fields are null, false or default.
        ArgumentNullException.ThrowIfNull(request);
        // Both the replay lookup and each document's key are derived from the client key.
        if (request.ClientKey == Guid.Empty)
        {
            return new VariantStockDistributionWrite(VariantStockDistributionVerdict.ClientKeyRequired, null, null, false, default, null);
        }

        // A null note counts as empty, and trimming happens before the NoteLimit check, so
        // surrounding whitespace is not counted.
        string note = (request.Note ?? string.Empty).Trim();
        if (note.Length > NoteLimit)
        {
            return new VariantStockDistributionWrite(VariantStockDistributionVerdict.NoteTooLong, null, null, false, default, null);
        }

        // The request is refused only when both lists are empty. Units alone or moves alone go
        // ahead.
        if (request.Moves.Count == 0 && request.Units.Count == 0)
        {
            return new VariantStockDistributionWrite(VariantStockDistributionVerdict.NothingToMove, null, null, false, default, null);
        }

        StockedProduct? found = this.products.Find(request.ParentUid);
        if (found is not { } parent)
        {
            return new VariantStockDistributionWrite(VariantStockDistributionVerdict.UnknownProduct, null, null, false, default, null);
        }

        if (!parent.HasVariants)
        {
            return new VariantStockDistributionWrite(VariantStockDistributionVerdict.NotAMainProduct, null, null, false, default, null);
        }

        // Shape, then references; which locations a document touches is read from
        // the request, because the replayed document is keyed by them.
        Dictionary<Guid, Serial> units = [];
        foreach (VariantUnitMove unit in request.Units)
        {
            // An unknown serial, or one with no location, is refused as not held. The serial's
            // current location decides which document it joins.
            Serial? serial = this.serials.Find(unit.SerialUid);
            if (serial?.LocationUid is null)
            {
                return new VariantStockDistributionWrite(VariantStockDistributionVerdict.UnitNotHeld, null, null, false, default, null);
            }

            units[unit.SerialUid] = serial;
        }

        // The distinct locations of moves and held units are sorted, so the set is stable across
        // retries. For example, moves at B and A plus a unit at A give [A, B].
        Guid[] locations = request.Moves.Select(move => move.LocationUid)
            .Concat(units.Values.Select(unit => unit.LocationUid!.Value))
            .Distinct()
            .Order()
            .ToArray();

        // The replay path runs before the serial-capture guard: a retry of a
        // committed distribution is a success.
        VariantStockDistributionWrite? replayed = this.ReplayedDistribution(locations.Select(location => DistributionKey(request.ClientKey, location)));
        // Every location's key is looked up. A non-null result is returned as is, before any later
        // guard or write.
        if (replayed is not null)
        {
            return replayed.Value;
        }

        if (parent.SerialCaptureMode != SerialCaptureMode.Off && request.Moves.Count > 0)
        {
            // A serialised parent moves serials only: a unitless move cannot say which
            // units arrived.
            return new VariantStockDistributionWrite(VariantStockDistributionVerdict.QuantityNotAllowed, null, null, false, default, null);
        }

        // A series must resolve before anything is written, because each document gets its number
        // inside the write.
        if (this.ResolveSeries() is not { } numbering)
        {
            return new VariantStockDistributionWrite(VariantStockDistributionVerdict.NoNumberingSeries, null, null, false, default, null);
        }

        // ResolveDistribution reads on a read connection. JudgeDistribution then checks that
        // result against the request and the held units, returning a refusal or null to continue.
        DistributionResolved resolved = this.reads.Read(connection => ResolveDistribution(connection, request, parent));
        VariantStockDistributionWrite? refused = JudgeDistribution(resolved, request, units);
        if (refused is not null)
        {
            return refused.Value;
        }

        Dictionary<Guid, DistributionDocument> perLocation = [];
        List<StockMovementRequest> movements = [];
        List<NewVariantLot> newLots = [];
        foreach (Guid location in locations)
        {
            // Each location gets a fresh document uid and a key built from the same client key and
            // location that the replay lookup uses.
            perLocation[location] = new(this.ids.NewId(), DistributionKey(request.ClientKey, location));
        }

        foreach (VariantStockMove move in request.Moves)
        {
            // A lot is found only for moves that reference a batch. LotFor may queue a new variant
            // lot in newLots.
            Guid? lot = move.BatchUid is { } referenced ? this.LotFor(resolved, newLots, referenced, move.VariantUid) : null;
            // The quantity is converted to base units and valued at the parent's cost for that
            // location.
            this.AddShare(movements, perLocation[move.LocationUid], request.ParentUid, move.VariantUid, move.LocationUid, move.Quantity.ToBase(), move.BatchUid, lot,
                this.ValuedCostOf(request.ParentUid, move.LocationUid, parent));
        }

        List<(Serial Serial, Guid VariantUid, Money Cost, Guid Batch)> unitRows = [];
        foreach (VariantUnitMove unit in request.Units)
        {
            Serial serial = units[unit.SerialUid];
            Guid location = serial.LocationUid!.Value;
            DistributionDocument share = perLocation[location];
            // The per-serial cost comes from the resolution as scaled units. The null-forgiving
            // access relies on the resolution filling it for every requested serial.
            Money cost = Money.FromScaledUnits(resolved.UnitCostE4![unit.SerialUid], this.currency);
            // One base unit of the parent is the quantity each serial moves.
            Quantity one = Quantity.FromDecimal(decimal.One, parent.BaseUnit);
            // Each serial moves one base unit out of the parent and one in to the variant, both at
            // the unit's own cost. Both movements carry the serial so each can be traced to that
            // unit.
            movements.Add(new StockMovementRequest(request.ParentUid, location, one, MovementDirection.Decrease, MovementReason.VariantChange, StockSourceType.Adjustment, share.Uid, cost, SerialUid: serial.Uid));
            movements.Add(new StockMovementRequest(unit.VariantUid, location, one, MovementDirection.Increase, MovementReason.VariantChange, StockSourceType.Adjustment, share.Uid, cost, SerialUid: serial.Uid));
            // The first two line arguments are the next one-based and zero-based positions. In an
            // empty share, the parent line gets (1, 0) and the variant line gets (2, 1). The
            // parent line is minus one with no unit cost, and the variant line is plus one at the
            // unit's cost.
            share.Lines.Add(new(this.ids.NewId(), share.Lines.Count + 1, share.Lines.Count, request.ParentUid, Quantity.Zero(one.Unit) - one, null, SerialUid: serial.Uid, UnitCost: null));
            share.Lines.Add(new(this.ids.NewId(), share.Lines.Count + 1, share.Lines.Count, unit.VariantUid, one, null, SerialUid: serial.Uid, UnitCost: cost));
            unitRows.Add((serial, unit.VariantUid, cost, share.Uid));
        }

        // One journal operation is opened per location before the append. Its key is written into
        // that document's rows and queued for replication, and the operations are abandoned if the
        // write is refused or conflicts.
        Dictionary<Guid, OpenOperation> operations = [];
        foreach (Guid location in locations)
        {
            operations[location] = this.journal.Open(this.deviceOrdinal, OplogEntityKind.StockAdjustment, this.stock.Effective);
        }

        Dictionary<Guid, string> numbers = [];
        try
        {
            // Movements are appended together with two callbacks, one supplying the extra rows and
            // one supplying the replication entries and ledger rows. The append's own result is
            // discarded.
            _ = await this.stock.AppendAsync(
                new StockMovementContext(actorUid, registerUid),
                movements,
                (connection, instant) =>
                {
                    // The variant lots this run opens come first, so the movements into them find
                    // their lot.
                    List<FinalisationRow> rows = [.. newLots.Select(lot => LotRow(lot, instant.OccurredAtUtc.ToUnixTimeSeconds()))];
                    // The numbers are cleared each time rows are built, so they hold only the
                    // numbers from the latest build.
                    numbers.Clear();
                    foreach ((Guid location, DistributionDocument share) in perLocation)
                    {
                        // Each location's share is its own adjustment document, numbered inside
                        // this write and keyed so a retry finds it.
                        NewAdjustment document = new(location, MovementReason.VariantChange, note, [], ClientKey: share.Key);
                        // BuildRows numbers the document from the series and hands back the
                        // assigned number.
                        rows.AddRange(this.BuildRows(connection, instant, actorUid, share.Uid, document, numbering,
                            share.Lines, [], null, operations[location].Key.Value, out string number));
                        numbers[location] = number;
                    }

                    foreach ((Serial serial, Guid variantUid, Money _, Guid _) in unitRows)
                    {
                        // One row is added per moved serial, carrying the serial, the parent and
                        // the chosen variant.
                        rows.Add(UnitProductRow(serial.Uid, request.ParentUid, variantUid));
                    }

                    return rows;
                },
                (connection, instant, entries) =>
                {
                    foreach ((Guid location, DistributionDocument share) in perLocation)
                    {
                        // Each document's change is queued under its own location's operation,
                        // stamped with the write's occurrence time.
                        StockDocumentReplication.QueueAdjustment(connection, this.oplog, this.ids, operations[location],
                            share.Uid, instant.Timestamps.OccurredAtUtc, this.deviceOrdinal);
                    }

                    // Ledger rows are derived from the stock entries the append produced.
                    return LedgerRows.ForStock(connection, entries, this.ids, this.branchUid, this.deviceOrdinal, instant);
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (DistributionRefusal refusal)
        {
            // A refusal raised during the append carries its own result. The operations are
            // abandoned first, so none stays open.
            this.AbandonAll(operations);
            return refusal.Write;
        }
        catch (SqliteOperationException exception) when (exception.ResultCode == Constraint)
        {
            // A concurrent run of the same distribution committed first: serve its replay.
            this.AbandonAll(operations);
            // A committed run is served by the same replay lookup. When none is found, the
            // conflict is reported as StockMoved.
            VariantStockDistributionWrite? raced = this.ReplayedDistribution(locations.Select(location => DistributionKey(request.ClientKey, location)));
            return raced ?? new VariantStockDistributionWrite(VariantStockDistributionVerdict.StockMoved, null, null, false, default, null);
        }

        // Document uids and numbers are returned in sorted location order. A location with no
        // recorded number yields an empty string.
        return new VariantStockDistributionWrite(VariantStockDistributionVerdict.Applied,
            [.. locations.Select(location => perLocation[location].Uid)],
            [.. locations.Select(location => numbers.GetValueOrDefault(location, string.Empty))],
            false, default, null);
    }
}
