/*
 * Records stock movements in one write: Prepare checks each request and looks up each distinct
 * product once, then AppendAsync opens a BEGIN IMMEDIATE transaction on the writer, executes the
 * caller's finalise rows, builds the ledger and position rows with BuildRows, adds any postCommit
 * rows, and commits all of it or rolls all of it back. BuildRows reads each position and lot once
 * from the table, then carries the running value forward in memory. Its rows are executed only
 * after it returns, so a later movement of the same place sees an earlier one only through those
 * in-memory figures. One instant is taken per write and shared by every row it produces.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The one write path for stock: every movement becomes a <c>stock_ledger</c> row valued
/// against its location's running position (weighted average, through the domain's
/// <see cref="StockValuation"/>), and moves <c>stock_position</c> and, for a lot, its
/// <c>batch_position</c> - in the same transaction as the caller's own document rows.
/// </summary>
public sealed class StockLedgerWriter
{
    /// <summary>
    /// One row per recorded movement. Its 22 parameters are bound by LedgerRow in this order, and
    /// quantities and costs are stored as the ScaledUnits of their values.
    /// </summary>
    private const string LedgerSql = """
        INSERT INTO stock_ledger (
          uid, product_uid, batch_uid, serial_uid, location_uid, qty_delta_e6, unit_cost_e4, cost_effect_e4,
          reason, source_type, source_uid, user_uid, register_uid, business_day, device_ordinal,
          occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence, cost_basis, corrects_uid)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21, ?22);
        """;

    /// <summary>
    /// The upsert adds the bound deltas to the stored totals. The first movement at a product and
    /// location inserts its delta as the whole position; later ones accumulate.
    /// </summary>
    private const string PositionSql = """
        INSERT INTO stock_position (product_uid, location_uid, total_value_e4, total_qty_e6)
        VALUES (?1, ?2, ?3, ?4)
        ON CONFLICT (product_uid, location_uid) DO UPDATE SET
          total_value_e4 = total_value_e4 + excluded.total_value_e4,
          total_qty_e6 = total_qty_e6 + excluded.total_qty_e6;
        """;

    /// <summary>
    /// Works like the position upsert: the bound quantity is a change added to the lot's stored
    /// holding at that location.
    /// </summary>
    private const string BatchPositionSql = """
        INSERT INTO batch_position (batch_uid, location_uid, qty_e6)
        VALUES (?1, ?2, ?3)
        ON CONFLICT (batch_uid, location_uid) DO UPDATE SET qty_e6 = qty_e6 + excluded.qty_e6;
        """;

    private readonly DatastoreWriter writer;
    private readonly IStockedProductQuery products;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    /// <summary>
    /// Invoked on every TakeInstant, so each write records the confidence current at that moment
    /// rather than one fixed at construction.
    /// </summary>
    private readonly Func<TimeConfidence> confidence;
    private readonly BusinessDayCalendar calendar;
    private readonly Currency currency;
    /// <summary>
    /// Written unchanged into the device_ordinal column of every ledger row.
    /// </summary>
    private readonly int deviceOrdinal;

    public StockLedgerWriter(
        DatastoreWriter writer,
        IStockedProductQuery products,
        IIdGenerator ids,
        IClock clock,
        Func<TimeConfidence> confidence,
        BusinessDayCalendar calendar,
        Currency currency,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(calendar);
        this.writer = writer;
        this.products = products;
        this.ids = ids;
        this.clock = clock;
        this.confidence = confidence;
        this.calendar = calendar;
        this.currency = currency;
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <summary>The instant the writer's clock reads now.</summary>
    public DateTimeOffset Effective => clock.Effective;

    /// <summary>The datastore the movements are written to, for a caller's reads beside them.</summary>
    internal DatastoreWriter Writer => writer;

    /// <summary>The products the movements are sized and valued by.</summary>
    internal IStockedProductQuery Products => products;

    /// <summary>The calendar the movements' business days are read from.</summary>
    internal BusinessDayCalendar Calendar => calendar;

    /// <summary>One clock reading, with the business day it falls on, for a write to be authored at.</summary>
    public StockMovementInstant TakeInstant()
    {
        // A single clock reading. The business day comes from the same OccurredAtUtc that the
        // ledger row stores, so the row's time and its day always agree.
        var timestamps = new DocumentTimestamps(clock.Effective, clock.SystemUtc, clock.Monotonic, confidence());
        return new StockMovementInstant(timestamps.OccurredAtUtc, calendar.DayOf(timestamps.OccurredAtUtc), timestamps);
    }

    /// <summary>
    /// Pairs each request with its product's stocked facts. A request that moves no
    /// quantity, or names no direction, is refused with an <see cref="ArgumentException"/>.
    /// </summary>
    public PreparedStockMovements Prepare(IReadOnlyList<StockMovementRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);
        // Caches lookups per product, including null results, so a write that names the same
        // product many times queries it once.
        var found = new Dictionary<Guid, StockedProduct?>();
        var prepared = new List<(StockMovementRequest Request, StockedProduct? Product)>(requests.Count);
        foreach (var request in requests)
        {
            ArgumentNullException.ThrowIfNull(request);
            // Zero, negative or unspecified quantities are refused before anything is written. The
            // sign of a movement comes only from Direction.
            if (!request.Quantity.IsSpecified || request.Quantity.ScaledUnits <= 0)
            {
                throw new ArgumentException("A stock movement moves a positive quantity; its direction carries the sign.", nameof(requests));
            }

            if (request.Direction is not (MovementDirection.Increase or MovementDirection.Decrease))
            {
                throw new ArgumentException("A stock movement either increases or decreases stock.", nameof(requests));
            }

            if (!found.TryGetValue(request.ProductUid, out var product))
            {
                product = products.Find(request.ProductUid);
                found[request.ProductUid] = product;
            }

            // A request whose product is not found is still kept, with a null product; BuildRows
            // then skips it.
            prepared.Add((request, product));
        }

        return new PreparedStockMovements(prepared);
    }

    /// <summary>
    /// Values every prepared movement of a stocked product against the position it moves,
    /// in request order, and builds its ledger row and position updates. Movements of a
    /// product that is not stocked record nothing.
    /// </summary>
    public StockMovementRows BuildRows(
        DatastoreConnection connection,
        StockMovementContext context,
        PreparedStockMovements prepared,
        StockMovementInstant instant)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(prepared);
        var running = new Dictionary<(Guid Product, Guid Location), StockValuation>();
        var lots = new Dictionary<(Guid Lot, Guid Location), long>();
        var rows = new List<FinalisationRow>();
        var entries = new List<StockLedgerEntry>();
        var indexes = new List<int>();
        for (var index = 0; index < prepared.Movements.Count; index++)
        {
            var (request, product) = prepared.Movements[index];
            // Movements of unknown, non-stocked or service products get no ledger entry. Because
            // of that, entries can be fewer than requests.
            if (product is not { } stocked || stocked.Type is ProductType.NonStocked or ProductType.Service)
            {
                continue;
            }

            var key = (request.ProductUid, request.LocationUid);
            // The first movement at a place starts from the stored position. Later ones start from
            // the valuation left by the previous movement in this write, because no row has been
            // executed yet.
            if (!running.TryGetValue(key, out var valuation))
            {
                valuation = ReadPosition(connection, request.ProductUid, request.LocationUid, stocked.BaseUnit);
            }

            // An issue naming its unit and carrying no cost takes that unit's own cost.
            if (request is { Direction: MovementDirection.Decrease, SerialUid: { } unit, UnitCost: null, ExactCostEffect: null })
            {
                // The serial's cost is read on the write's own connection. If the unit or its cost
                // is not found, UnitCost stays null and Value falls back to the weighted average.
                request = request with { UnitCost = SqliteSerialStore.FindWithin(connection, unit, currency)?.Cost };
            }

            // Value returns both the new running valuation and the deltas this movement records.
            var change = Value(valuation, request, stocked);
            running[key] = change.Result;
            var entry = new StockLedgerEntry(
                ids.NewId(), request.ProductUid, request.LocationUid, request.BatchUid, request.SerialUid,
                change.QuantityDelta, UnitCostOf(change), change.CostEffect, change.Basis, request.Reason,
                request.SourceType, request.SourceUid, request.CorrectsUid, context.UserUid, context.RegisterUid,
                instant.Timestamps.OccurredAtUtc, instant.BusinessDay);
            entries.Add(entry);
            // Maps each entry back to its request's position, so a caller can pair entries with
            // requests even when skipped movements leave gaps.
            indexes.Add(index);
            rows.Add(LedgerRow(entry, instant));
            // The position is moved by ValueDelta, while the ledger row records CostEffect; both
            // come from the same valuation change.
            rows.Add(new FinalisationRow(PositionSql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, entry.ProductUid);
                SecurityRowStamp.BindUid(statement, 2, entry.LocationUid);
                raw.sqlite3_bind_int64(statement, 3, change.ValueDelta.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 4, entry.QuantityDelta.ScaledUnits);
            }));
            if (entry.BatchUid is { } lot)
            {
                // A batch never goes below zero: a take beyond what the lot holds at its place
                // aborts the whole write, as the CHECK on batch_position did.
                var inLot = (lots.TryGetValue((lot, entry.LocationUid), out var held) ? held : ReadLot(connection, lot, entry.LocationUid))
                    + entry.QuantityDelta.ScaledUnits;
                // Example: a lot holds 5 units at a location and one write takes 3, then 3. The
                // first take leaves 2 in lots; the second computes -1 and throws. An increase
                // never throws, even into a lot already below zero.
                if (inLot < 0 && entry.QuantityDelta.ScaledUnits < 0)
                {
                    throw new InvalidOperationException("A stock movement would take a batch below zero.");
                }

                // Records the holding after this movement, so the next movement of the same lot
                // and place in this write starts from it.
                lots[(lot, entry.LocationUid)] = inLot;
                rows.Add(new FinalisationRow(BatchPositionSql, statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, lot);
                    SecurityRowStamp.BindUid(statement, 2, entry.LocationUid);
                    raw.sqlite3_bind_int64(statement, 3, entry.QuantityDelta.ScaledUnits);
                }));
            }
        }

        // Rows are in request order: ledger, then position, then lot position for each movement.
        return new StockMovementRows(rows, entries, indexes);
    }

    /// <summary>
    /// Records the movements and the caller's rows in one transaction on the writer. The
    /// caller's <paramref name="finalise"/> runs first, on the transaction's connection, and
    /// may refuse by throwing, which lands nothing; <paramref name="postCommit"/> adds rows
    /// that need the recorded entries (a replication row, for one) to the same transaction.
    /// </summary>
    public Task<IReadOnlyList<StockLedgerEntry>> AppendAsync(
        StockMovementContext context,
        IReadOnlyList<StockMovementRequest> movements,
        Func<DatastoreConnection, StockMovementInstant, IReadOnlyList<FinalisationRow>> finalise,
        Func<DatastoreConnection, StockMovementInstant, IReadOnlyList<StockLedgerEntry>, IReadOnlyList<FinalisationRow>>? postCommit = null,
        StockMovementInstant? at = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(movements);
        ArgumentNullException.ThrowIfNull(finalise);
        var prepared = Prepare(movements);
        // The whole transaction runs inside the writer's Submit, on the connection it supplies,
        // and the task completes with the recorded entries.
        return writer.Submit<IReadOnlyList<StockLedgerEntry>>(connection =>
        {
            // IMMEDIATE takes the write lock at BEGIN, so the positions read below cannot be
            // changed by another writer before COMMIT.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // A caller-supplied instant lets rows written earlier by that caller share the
                // same timestamps; otherwise the clock is read inside the transaction.
                var instant = at ?? TakeInstant();
                // finalise runs first, so a refusal it throws lands no stock rows. Its rows are
                // executed before BuildRows reads positions, so those reads see them.
                foreach (var row in finalise(connection, instant))
                {
                    SecurityRowStamp.Execute(connection, row.Sql, row.Bind);
                }

                var built = BuildRows(connection, context, prepared, instant);
                foreach (var row in built.Rows)
                {
                    SecurityRowStamp.Execute(connection, row.Sql, row.Bind);
                }

                if (postCommit is not null)
                {
                    // Despite its name, postCommit runs before COMMIT, so its rows land or fail
                    // with everything else.
                    foreach (var row in postCommit(connection, instant, built.Entries))
                    {
                        SecurityRowStamp.Execute(connection, row.Sql, row.Bind);
                    }
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return built.Entries;
            }
            catch
            {
                // Any failure rolls back the whole write and is rethrown through the submitted
                // task. That includes a refusal from finalise, the lot check, or a failed row.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// The valuation change of one movement. An intake takes its exact effect, its own unit
    /// cost, the fallback, or the position's average, in that order (at zero, uncosted, when
    /// none is known); an issue takes its exact effect, its unit's own cost, or the
    /// position's weighted average with the fallback beyond what is held.
    /// </summary>
    private StockValuationChange Value(StockValuation valuation, StockMovementRequest request, StockedProduct product)
    {
        // Converted to the base unit first, so the quantity matches the base unit of the position
        // it is valued against.
        var quantity = request.Quantity.ToBase();
        if (request.Direction == MovementDirection.Increase)
        {
            if (request.ExactCostEffect is { } exact)
            {
                return valuation.ReceiveAtTotalCost(quantity, exact);
            }

            // Example: opening stock that carries its own cost takes that cost with basis Opening.
            // A movement with no cost into an empty position has no average, so it takes the
            // product's default cost per base unit; that is marked Fallback when a default
            // purchase cost exists, otherwise it is zero and marked Uncosted.
            var (unitCost, basis) = request.UnitCost is { } own
                ? (own, request.Reason == MovementReason.OpeningStock ? CostBasis.Opening : CostBasis.Receipt)
                : request.FallbackUnitCost is { } fallback
                    ? (fallback, CostBasis.Fallback)
                    : valuation.AverageUnitCost is { } average
                        ? (average, CostBasis.WeightedAverage)
                        : (product.DefaultPurchaseCostPerBaseUnit ?? Money.Zero(currency),
                            product.DefaultPurchaseCost is null ? CostBasis.Uncosted : CostBasis.Fallback);
            // Receive computes the change at the chosen unit cost; the with expression then stamps
            // the basis chosen above.
            return valuation.Receive(quantity, unitCost) with { Basis = basis };
        }

        if (request.ExactCostEffect is { } effect)
        {
            // The request's exact effect is passed negated. A take that names a serial is marked
            // SpecificUnit, any other is marked WeightedAverage.
            return valuation.IssueAtTotalCost(quantity, -effect, default,
                request.SerialUid is null ? CostBasis.WeightedAverage : CostBasis.SpecificUnit);
        }

        if (request.SerialUid is not null && request.UnitCost is { } unitOwn)
        {
            // A serial issue with a known unit cost uses cost times quantity as its total. For
            // example, one unit at 12.50 gives a total of 12.50.
            return valuation.IssueAtTotalCost(quantity, unitOwn.Multiply(quantity.ToDecimal()), default, CostBasis.SpecificUnit);
        }

        // Passes the first known of the fallback, the unit cost and the product's default
        // per-base-unit cost, or null when none of them is known.
        return valuation.Issue(quantity, request.FallbackUnitCost ?? request.UnitCost ?? product.DefaultPurchaseCostPerBaseUnit);
    }

    private static Money UnitCostOf(StockValuationChange change)
    {
        // The unit cost is the absolute effect divided by the absolute quantity. For example, an
        // effect of -25.00 over -2 units gives 12.50; a zero quantity yields zero rather than
        // dividing.
        var moved = Math.Abs(change.QuantityDelta.ToDecimal());
        var effect = change.CostEffect.ScaledUnits < 0 ? -change.CostEffect : change.CostEffect;
        return moved == 0 ? Money.Zero(change.CostEffect.Currency) : effect.Divide(moved);
    }

    private StockValuation ReadPosition(DatastoreConnection connection, Guid productUid, Guid locationUid, Unit baseUnit)
    {
        var rows = CatalogRead.Many(connection,
            "SELECT total_value_e4, total_qty_e6 FROM stock_position WHERE product_uid = ?1 AND location_uid = ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, productUid);
                SecurityRowStamp.BindUid(statement, 2, locationUid);
            },
            statement => (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int64(statement, 1)));
        // A place that has never held the product starts from an empty valuation in the base unit
        // and the writer's currency.
        return rows.Count == 0
            ? StockValuation.Empty(baseUnit, currency)
            : StockValuation.FromStored(rows[0].Item1, rows[0].Item2, baseUnit, currency);
    }

    private static long ReadLot(DatastoreConnection connection, Guid lotUid, Guid locationUid)
    {
        var rows = CatalogRead.Many(connection,
            "SELECT qty_e6 FROM batch_position WHERE batch_uid = ?1 AND location_uid = ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, lotUid);
                SecurityRowStamp.BindUid(statement, 2, locationUid);
            },
            statement => raw.sqlite3_column_int64(statement, 0));
        // A lot with no row at the location holds 0, so its first take of any positive quantity
        // fails the check in BuildRows.
        return rows.Count == 0 ? 0 : rows[0];
    }

    private FinalisationRow LedgerRow(StockLedgerEntry entry, StockMovementInstant instant)
    {
        // The monotonic clock's session identifier is stored as a 16-byte blob beside its elapsed
        // ticks.
        var session = new byte[16];
        instant.Timestamps.Monotonic.Session.WriteBytes(session);
        return new FinalisationRow(LedgerSql, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, entry.Uid);
            SecurityRowStamp.BindUid(statement, 2, entry.ProductUid);
            CatalogRead.BindNullableUid(statement, 3, entry.BatchUid);
            CatalogRead.BindNullableUid(statement, 4, entry.SerialUid);
            SecurityRowStamp.BindUid(statement, 5, entry.LocationUid);
            raw.sqlite3_bind_int64(statement, 6, entry.QuantityDelta.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 7, entry.UnitCostApplied.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 8, entry.CostEffect.ScaledUnits);
            raw.sqlite3_bind_int(statement, 9, (int)entry.Reason);
            raw.sqlite3_bind_int(statement, 10, (int)entry.SourceType);
            SecurityRowStamp.BindUid(statement, 11, entry.SourceUid);
            SecurityRowStamp.BindUid(statement, 12, entry.UserUid);
            CatalogRead.BindNullableUid(statement, 13, entry.RegisterUid);
            raw.sqlite3_bind_int(statement, 14, entry.BusinessDay.DayNumber);
            raw.sqlite3_bind_int(statement, 15, deviceOrdinal);
            // Both wall-clock readings are stored as microseconds.
            raw.sqlite3_bind_int64(statement, 16, SecurityRowStamp.ToMicroseconds(instant.Timestamps.OccurredAtUtc));
            raw.sqlite3_bind_int64(statement, 17, SecurityRowStamp.ToMicroseconds(instant.Timestamps.SystemClockUtc));
            raw.sqlite3_bind_blob(statement, 18, session);
            // A TimeSpan tick is 100 ns, so dividing by 10 stores the elapsed time in
            // microseconds, the same unit as the clock columns.
            raw.sqlite3_bind_int64(statement, 19, instant.Timestamps.Monotonic.Elapsed.Ticks / 10L);
            raw.sqlite3_bind_int(statement, 20, (int)instant.Timestamps.Confidence);
            // Stores the cost basis that Value chose, such as Receipt, Fallback or SpecificUnit,
            // as its integer value.
            raw.sqlite3_bind_int(statement, 21, (int)entry.Basis);
            CatalogRead.BindNullableUid(statement, 22, entry.CorrectsUid);
        });
    }
}
