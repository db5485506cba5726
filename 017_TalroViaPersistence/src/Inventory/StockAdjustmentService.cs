using SQLitePCL;
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Core.Auditing;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Sync;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

public sealed partial class StockAdjustmentService : IDeviceCostCorrector, IDeviceVariantWriter, IVariantStockDistributor,
    IEarlierVariantSplitPublisher, IAdjustmentWriter, IWritesAuditWithinTransaction
{
    /// <summary>Reads everything a distribution needs: the parent's live direct
    /// variants, the plain stock held per location, the source lots and their
    /// per-location quantities, existing variant lots with the same number,
    /// and the facts of every moved unit.</summary>
    private static DistributionResolved ResolveDistribution(
        DatastoreConnection connection,
        VariantStockDistribution request,
        StockedProduct parent)
    {
        // Only live direct children (state 1) count as the family. A variant outside this set is
        // refused as VariantMissing.
        var familyVariants = new HashSet<Guid>(CatalogRead.Many(connection,
            "SELECT uid FROM product WHERE parent_uid = ?1 AND state = 1;",
            statement => SecurityRowStamp.BindUid(statement, 1, request.ParentUid),
            statement => InventoryRead.Uid(statement, 0)));

        var held = new Dictionary<Guid, long>();
        var lotHeld = new Dictionary<(Guid Source, Guid Location), long>();
        var lots = new Dictionary<Guid, SourceLot>();
        // Plain stock is read once for each location named in the moves, including locations whose
        // moves all draw from lots.
        foreach (var location in request.Moves.Select(move => move.LocationUid).Distinct())
        {
            held[location] = PlainHeld(connection, request.ParentUid, location);
        }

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
                        ReportRead.NullableInt64(statement, 1),
                        ReportRead.NullableInt64(statement, 2),
                        ReportRead.NullableInt64(statement, 3),
                        ReportRead.NullableInt64(statement, 4),
                        InventoryRead.OptionalUid(statement, 5),
                        InventoryRead.OptionalUid(statement, 6)));
                // The lookup is restricted to the parent's own lots, so a lot uid belonging to
                // another product is never loaded. Its moves then fail the LotMissing check.
                if (rows.Count > 0)
                {
                    lots[source] = rows[0];
                }
            }

            // Lot holdings are read only for lots that exist, and only once per lot and location
            // pair, however many moves share them.
            if (lots.ContainsKey(source) && !lotHeld.ContainsKey((source, move.LocationUid)))
            {
                lotHeld[(source, move.LocationUid)] = DistributionReads.FirstOrZero(CatalogRead.Many(connection,
                    "SELECT qty_e6 FROM batch_position WHERE batch_uid = ?1 AND location_uid = ?2;",
                    statement => { SecurityRowStamp.BindUid(statement, 1, source); SecurityRowStamp.BindUid(statement, 2, move.LocationUid); },
                    statement => raw.sqlite3_column_int64(statement, 0)));
            }
        }

        var variantLots = new Dictionary<(Guid Variant, string Number), (Guid Lot, long? ExpiresOn)>();
        foreach (var move in request.Moves.Where(move => move.BatchUid is not null))
        {
            // Variant lots are looked up only for sources that resolved. A source lot that was not
            // found is left out here and refused later as LotMissing.
            if (!lots.TryGetValue(move.BatchUid!.Value, out var source) || variantLots.ContainsKey((move.VariantUid, source.Number)))
            {
                continue;
            }

            var rows = CatalogRead.Many(connection,
                "SELECT uid, expires_on FROM batch WHERE product_uid = ?1 AND batch_no = ?2;",
                statement => { SecurityRowStamp.BindUid(statement, 1, move.VariantUid); raw.sqlite3_bind_text(statement, 2, source.Number); },
                statement => (InventoryRead.Uid(statement, 0), ReportRead.NullableInt64(statement, 1)));
            if (rows.Count > 0)
            {
                variantLots[(move.VariantUid, source.Number)] = rows[0];
            }
        }

        var unitFacts = new Dictionary<Guid, VariantMoveFacts>();
        var distributedCost = new Dictionary<Guid, long>();
        foreach (var unit in request.Units)
        {
            // Facts are read for every unit, even when a later check refuses the request.
            // JudgeDistribution reads UnitFacts by indexer and relies on every unit having an
            // entry.
            var facts = ReadVariantFacts(connection, unit.SerialUid, unit.VariantUid);
            unitFacts[unit.SerialUid] = facts;
            // Only units with a known cost get an entry. Units with no cost are absent from
            // distributedCost rather than stored as zero.
            if (facts.CostE4 is { } cost)
            {
                distributedCost[unit.SerialUid] = cost;
            }
        }

        return new DistributionResolved(familyVariants, held, lotHeld, lots, variantLots, unitFacts,
            distributedCost, parent.BaseUnit);
    }

    /// <summary>Plain stock of a product at one location: the position total
    /// minus every lot allocation there and minus the held serial rows.</summary>
    private static long PlainHeld(DatastoreConnection connection,
        Guid parentUid, Guid locationUid)
    {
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
        long plainSerials = DistributionReads.FirstOrZero(CatalogRead.Many(connection,
            FormattableString.Invariant(
                $"SELECT count(*) FROM serial WHERE product_uid = ?1 AND location_uid = ?2 AND state IN ({HeldSerialStates});"),
            statement => { SecurityRowStamp.BindUid(statement, 1, parentUid); SecurityRowStamp.BindUid(statement, 2, locationUid); },
            statement => raw.sqlite3_column_int64(statement, 0)));
        // Quantities are kept as scaled integers with six decimal places, so each held serial row
        // counts as one whole unit: 3 serials subtract 3_000_000. The result can be negative when
        // lots and serials claim more than the position total; JudgeDistribution clamps it at
        // zero.
        return totalUnits - inLots - plainSerials * 1_000_000L;
    }

    private static VariantStockDistributionWrite? JudgeDistribution(
        DistributionResolved read, VariantStockDistribution request, Dictionary<Guid, Serial> units)
    {
        // The first failing gate wins.
        foreach (var move in request.Moves)
        {
            if (!read.Variants.Contains(move.VariantUid))
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.VariantMissing, null, null, false, move.VariantUid, null);
            }

            if (move.Quantity.ToBase().ScaledUnits <= 0)
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.QuantityNotPositive, null, null, false, move.VariantUid, null);
            }

            if (move.BatchUid is { } sourceUid)
            {
                if (!read.Lots.TryGetValue(sourceUid, out var source))
                {
                    return new VariantStockDistributionWrite(
                        VariantStockDistributionVerdict.LotMissing, null, null, false, move.VariantUid, null);
                }

                // A variant lot found by number must carry the same expiry as the source lot.
                // Otherwise stock would merge into a lot with a different expiry. Two null
                // expiries compare equal.
                if (read.VariantLots.TryGetValue((move.VariantUid, source.Number), out var existing)
                    && existing.Item2 != source.ExpiresOn)
                {
                    return new VariantStockDistributionWrite(
                        VariantStockDistributionVerdict.LotMappingConflict, null, null, false, move.VariantUid, null);
                }
            }
        }

        foreach (var group in request.Moves.GroupBy(move => (move.LocationUid, move.BatchUid)))
        {
            var lot = group.Sum(move => move.Quantity.ToBase().ScaledUnits);
            var held = group.Key.BatchUid is { } sourceLot
                ? read.LotHeld.GetValueOrDefault((sourceLot, group.Key.LocationUid))
                : read.PlainHeld.GetValueOrDefault(group.Key.LocationUid);
            // Moves are summed per location and source lot before the check, so two moves that
            // each fit but together exceed the holding are refused. For example, 2 and 3 units
            // against 4 held gives 5 > 4. A negative holding counts as zero, and the refusal
            // reports that clamped amount as what is available.
            if (lot > Math.Max(0, held))
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.InsufficientStock, null, null, false, default,
                    Quantity.FromScaledUnits(Math.Max(0, held), read.BaseUnit));
            }
        }

        foreach (var unit in request.Units)
        {
            if (!read.Variants.Contains(unit.VariantUid))
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.VariantMissing, null, null, false, unit.VariantUid, null);
            }

            var facts = read.UnitFacts[unit.SerialUid];
            // The unit must exist and belong to the parent both in the stored facts and in the
            // loaded serial. A mismatch in either one refuses the request.
            if (!facts.UnitExists || facts.ProductUid != request.ParentUid || units[unit.SerialUid].ProductUid != request.ParentUid)
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.UnitNotInFamily, null, null, false, unit.VariantUid, null);
            }

            DeviceVariantVerdict? planned = JudgeVariantMove(facts, unit.VariantUid);
            if (planned is { } refusal)
            {
                // Device-level refusals are mapped onto distribution verdicts. Variant-missing and
                // not-in-family both become VariantMissing, and any other refusal becomes
                // UnitNotInFamily.
                var verdict = refusal switch
                {
                    DeviceVariantVerdict.UnitNeedsRepair => VariantStockDistributionVerdict.UnitNeedsRepair,
                    DeviceVariantVerdict.AdoptionRequired => VariantStockDistributionVerdict.AdoptionRequired,
                    DeviceVariantVerdict.VariantMissing or DeviceVariantVerdict.VariantNotInFamily
                        => VariantStockDistributionVerdict.VariantMissing,
                    _ => VariantStockDistributionVerdict.UnitNotInFamily,
                };
                return new VariantStockDistributionWrite(verdict, null, null, false, unit.VariantUid, null);
            }
        }

        return null;
    }

    /// <summary>The variant lot a sourced move lands in: an existing variant lot
    /// with the source's number, one already planned in this run, or a new one.</summary>
    private Guid LotFor(DistributionResolved read, List<NewVariantLot> newLots, Guid sourceLot, Guid variantUid)
    {
        var source = read.Lots[sourceLot];
        // An existing variant lot wins. Its expiry was already checked against the source in
        // JudgeDistribution.
        if (read.VariantLots.TryGetValue((variantUid, source.Number), out var existing))
        {
            return existing.Item1;
        }

        // Reusing a lot planned earlier in this run keeps two moves of the same lot into the same
        // variant from inserting duplicate batch rows. Numbers compare ordinally, so case
        // differences give separate lots.
        var planned = newLots.FirstOrDefault(lot =>
            lot.VariantUid == variantUid && string.Equals(lot.Source.Number, source.Number, StringComparison.Ordinal));
        if (planned is not null)
        {
            return planned.Uid;
        }

        // A new lot copies the source lot's number, dates, cost, price, supplier and receipt.
        // LotRow inserts it with state 1.
        var created = new NewVariantLot(ids.NewId(), variantUid, source);
        newLots.Add(created);
        return created.Uid;
    }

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

    public async Task<EarlierVariantSplitsPublished> PublishEarlierVariantSplitsAsync(
        Guid actorUid,
        CancellationToken cancellationToken = default)
    {
        // Without a numbering series nothing is published, and the final flag tells the caller
        // why.
        if (ResolveSeries() is not { } numbering)
        {
            return new EarlierVariantSplitsPublished(0, Array.Empty<string>(), true);
        }

        var sources = reads.Read(connection => CatalogRead.Many(connection, EarlierSplitSources,
            statement =>
            {
                raw.sqlite3_bind_int(statement, 1, 6);
                raw.sqlite3_bind_int(statement, 2, 7);
                raw.sqlite3_bind_int(statement, 3, 8);
            },
            statement => InventoryRead.Uid(statement, 0)));
        // When nothing is waiting, the call returns before any journal operation is opened.
        if (sources.Count == 0)
        {
            return new EarlierVariantSplitsPublished(0, Array.Empty<string>(), false);
        }

        var operations = new Dictionary<Guid, OpenOperation>();
        foreach (var source in sources)
        {
            // One journal operation is opened per source before the transaction begins. Any
            // failure abandons them all.
            operations[source] = journal.Open(deviceOrdinal, OplogEntityKind.AdjustmentDocument, stock.Effective);
        }

        var numbers = new List<string>();
        try
        {
            await reads.Submit(connection =>
            {
                // BEGIN IMMEDIATE takes the write lock up front, so the Published check and the
                // document insert are not interleaved with another writer.
                SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
                try
                {
                    foreach (var source in sources)
                    {
                        // Sources already published are skipped. This makes a rerun harmless, but
                        // their journal operations stay open and are not abandoned on success.
                        if (!Published(connection, source))
                        {
                            numbers.Add(WriteEarlierSplitDocument(connection, numbering, source, operations[source]));
                        }
                    }

                    SqliteCall.Execute(connection.Handle, "COMMIT;");
                }
                catch
                {
                    // Any failure rolls back every document written in this batch, so the batch
                    // publishes all or nothing.
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    throw;
                }

                return true;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            AbandonAll(operations);
            throw;
        }

        // The count covers only documents written in this call, not the sources skipped as already
        // published.
        return new EarlierVariantSplitsPublished(numbers.Count, numbers, false);
    }

    private static bool Published(DatastoreConnection connection, Guid source)
    {
        // A document uses the source's uid as its own, so its presence under that uid marks the
        // source as done.
        return CatalogRead.Many(connection,
            "SELECT 1 FROM adjustment_document WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, source),
            statement => raw.sqlite3_column_int(statement, 0)).Count > 0;
    }
}
