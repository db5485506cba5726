/*
 * Reads an SQLite stock ledger and its position cache to answer inventory queries. Read turns the
 * optional filters of a StockLedgerQuery into SQL predicates with matching parameter binders. It
 * pulls untyped rows inside a writer read, then looks up each product's base unit so that it can
 * build typed quantities and money. OpeningBefore replays Read's rows up to the previous business
 * day. HasMoved and MovementBetween query the ledger directly, while PositionsOf reads the
 * stock_position cache. All database access goes through the DatastoreWriter's Read callback.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The stock ledger.
/// </summary>
/// <remarks>
/// <para>
/// The ledger is append-only, and this type only reads it: it implements
/// <see cref="IStockLedgerQuery"/> and declares no way to append a movement.
/// </para>
/// <para>
/// Opening stock before a day is the replay of every movement filed on an earlier business
/// day. Movement between two instants is half-open: strictly after the first and at or before
/// the second.
/// </para>
/// </remarks>
public sealed class SqliteStockLedgerStore : IStockLedgerQuery, IProductMovementHistory, IParentStockSource
{
    /// <summary>
    /// The ledger's columns, shared by every read.
    /// </summary>
    private const string Columns = """
        uid, product_uid, batch_uid, serial_uid, location_uid,
        qty_delta_e6, unit_cost_e4, cost_effect_e4, cost_basis,
        reason, source_type, source_uid, corrects_uid,
        user_uid, register_uid, business_day, occurred_at_utc
        """;

    /// <summary>
    /// Every query in this type runs inside this writer's Read callback; nothing here writes
    /// through it.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Resolves products to their base unit; Read and PositionsOf both depend on it to type stored
    /// quantities.
    /// </summary>
    private readonly IStockedProductQuery products;
    /// <summary>
    /// Applied to every money column that Read returns, and used for the empty valuation that
    /// OpeningBefore starts from.
    /// </summary>
    private readonly Currency currency;

    /// <remarks>
    /// <paramref name="products"/> supplies each product's base unit, in which ledger rows are
    /// stored.
    /// </remarks>
    public SqliteStockLedgerStore(DatastoreWriter writer, IStockedProductQuery products, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(products);

        this.writer = writer;
        this.products = products;
        this.currency = currency;
    }

    /// <inheritdoc />
    public bool HasMoved(Guid productUid)
    {
        // A product with no ledger movement has nothing in the datastore to reinterpret. This
        // reads the LEDGER, not the position, so a product that moved and returned to zero still
        // counts.
        return writer.Read(connection =>
        {
            using var statement = SqliteCall.PrepareForRead(connection.Handle,
                "SELECT 1 FROM stock_ledger WHERE product_uid = ?1 LIMIT 1;");
            SecurityRowStamp.BindUid(statement, 1, productUid);
            // Step returns true as soon as one matching row exists, so the LIMIT 1 query answers
            // yes or no without counting.
            return SqliteCall.Step(statement, connection.Handle);
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<ParentStockPosition> PositionsOf(Guid productUid)
    {
        // An unknown product yields an empty list rather than an error, unlike Read, which throws
        // when a ledger row's product is missing.
        if (products.Find(productUid) is not { } product)
        {
            return [];
        }

        // This sums the POSITION CACHE, not the ledger.
        return writer.Read(connection =>
        {
            var positions = new List<ParentStockPosition>();
            using var statement = SqliteCall.PrepareForRead(connection.Handle, """
                SELECT location_uid, total_qty_e6 FROM stock_position
                 WHERE product_uid = ?1 AND total_qty_e6 <> 0;
                """);

            SecurityRowStamp.BindUid(statement, 1, productUid);

            // Locations whose cached total is zero are filtered out in SQL, so only locations with
            // non-zero stock are returned, and the product's base unit types each one.
            while (SqliteCall.Step(statement, connection.Handle))
            {
                positions.Add(new ParentStockPosition(
                    LocationUid: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                    OnHand: Quantity.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 1), product.BaseUnit)));
            }

            return positions;
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<StockLedgerEntry> Read(StockLedgerQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        // The two lists are parallel: the predicate at index i is bound to SQLite parameter i + 1
        // in the loop below, so each filter must append to both lists together.
        var predicates = new List<string>();
        var binders = new List<Action<SQLitePCL.sqlite3_stmt, int>>();

        // A filter whose value is null adds nothing, so an all-null query reads the whole ledger.
        Add(query.ProductUid, "product_uid = ", predicates, binders);
        Add(query.LocationUid, "location_uid = ", predicates, binders);
        Add(query.SourceUid, "source_uid = ", predicates, binders);
        Add(query.BatchUid, "batch_uid = ", predicates, binders);
        Add(query.SerialUid, "serial_uid = ", predicates, binders);

        // The reason is stored as its integer value, and ToEntry casts it back to MovementReason.
        if (query.Reason is { } reason)
        {
            predicates.Add("reason = ");
            binders.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, (int)reason));
        }

        // Both business-day bounds are inclusive and are compared as DayNumber integers, so a
        // query from day 5 to day 5 returns exactly that day.
        if (query.FromBusinessDay is { } from)
        {
            predicates.Add("business_day >= ");
            binders.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, from.DayNumber));
        }

        if (query.ToBusinessDay is { } to)
        {
            predicates.Add("business_day <= ");
            binders.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, to.DayNumber));
        }

        // Ordering by occurred_at_utc and then uid gives rows that share a timestamp a fixed
        // order, which a replay of the rows relies on.
        var sql = InventoryRead.Compose(
            FormattableString.Invariant($"SELECT {Columns} FROM stock_ledger"),
            predicates,
            "ORDER BY occurred_at_utc, uid;");

        // Rows are read untyped first so that unit lookups happen outside the database read.
        var raw = writer.Read(connection =>
        {
            var rows = new List<RawEntry>();
            using var statement = SqliteCall.PrepareForRead(connection.Handle, sql);

            // SQLite parameters are numbered from 1, hence position + 1.
            for (var position = 0; position < binders.Count; position++)
            {
                binders[position](statement, position + 1);
            }

            while (SqliteCall.Step(statement, connection.Handle))
            {
                rows.Add(ReadRaw(statement));
            }

            return rows;
        });

        // Each product's BASE unit, needed to type its quantities. A product is archived rather
        // than deleted, so a ledger row's product always exists - a miss is an
        // integrity failure and is not recovered from.
        var unitsByProduct = new Dictionary<Guid, Unit>();
        // There is one lookup per distinct product, not per row; for example, five rows over two
        // products cost two Find calls.
        foreach (var product in raw.Select(row => row.ProductUid).Distinct())
        {
            unitsByProduct[product] = products.Find(product)?.BaseUnit
                ?? throw new InvalidOperationException(FormattableString.Invariant(
                    $"Stock ledger entries exist for product {product} and the product does not. CAT-LFC-004 archives a product and never deletes one, so this is a datastore integrity incident rather than an ordinary miss (X-INT-10)."));
        }

        var entries = new List<StockLedgerEntry>();
        entries.AddRange(raw.Select(row => ToEntry(row, unitsByProduct[row.ProductUid], currency)));

        return entries;
    }

    /// <inheritdoc />
    public StockValuation OpeningBefore(Guid productUid, Guid locationUid, DateOnly beforeBusinessDay, Unit baseUnit)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);

        // Setting ToBusinessDay to the day before makes the read cover only earlier days; for
        // example, beforeBusinessDay on the 10th replays rows up to and including the 9th. The
        // passed baseUnit types only the empty starting valuation, while Read types each row from
        // the product's own unit.
        return StockMovementReconstruction.Replay(StockValuation.Empty(baseUnit, currency), Read(new StockLedgerQuery(
            ProductUid: productUid,
            LocationUid: locationUid,
            ToBusinessDay: beforeBusinessDay.AddDays(-1))));
    }

    /// <inheritdoc />
    /// <remarks>
    /// Exclusive of <paramref name="after"/> and inclusive of <paramref name="until"/>.
    /// </remarks>
    public Quantity MovementBetween(Guid productUid, Guid locationUid, Guid? batchUid, DateTimeOffset after, DateTimeOffset until, Unit baseUnit)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);

        // An empty or inverted window returns zero without touching the datastore.
        if (until <= after)
        {
            return Quantity.Zero(baseUnit);
        }

        return Quantity.FromScaledUnits(writer.Read(connection =>
        {
            // The strict > on the lower bound and <= on the upper bound make the window half-open.
            // COALESCE turns the SUM over no rows into 0 rather than NULL. The IS operator on ?5
            // lets a null batch match only rows with no batch.
            using var statement = SqliteCall.PrepareForRead(connection.Handle, """
                SELECT COALESCE(SUM(qty_delta_e6), 0)
                  FROM stock_ledger
                 WHERE product_uid = ?1
                   AND location_uid = ?2
                   AND batch_uid IS ?5
                   AND occurred_at_utc > ?3
                   AND occurred_at_utc <= ?4;
                """);

            SecurityRowStamp.BindUid(statement, 1, productUid);
            SecurityRowStamp.BindUid(statement, 2, locationUid);
            SQLitePCL.raw.sqlite3_bind_int64(statement, 3, CountInstants.ToMicroseconds(after));
            SQLitePCL.raw.sqlite3_bind_int64(statement, 4, CountInstants.ToMicroseconds(until));

            // Parameters are numbered, so binding ?5 after ?3 and ?4 is valid.
            if (batchUid is { } batch)
            {
                SecurityRowStamp.BindUid(statement, 5, batch);
            }
            else
            {
                SQLitePCL.raw.sqlite3_bind_null(statement, 5);
            }

            // The aggregate always yields a row, and the 0L branch applies only if Step reports
            // none.
            return SqliteCall.Step(statement, connection.Handle) ? SQLitePCL.raw.sqlite3_column_int64(statement, 0) : 0L;
        }), baseUnit);
    }

    /// <summary>
    /// Appends a predicate and its binder only when the uid is present, keeping the two lists in
    /// step.
    /// </summary>
    private static void Add(Guid? value, string predicate, List<string> predicates, List<Action<SQLitePCL.sqlite3_stmt, int>> binders)
    {
        if (value is not { } uid)
        {
            return;
        }

        predicates.Add(predicate);
        binders.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, uid));
    }

    /// <summary>
    /// The column indexes here follow the order of the Columns list, so a change to either must be
    /// mirrored in the other.
    /// </summary>
    private static RawEntry ReadRaw(SQLitePCL.sqlite3_stmt statement)
    {
        return new RawEntry(
            Uid: InventoryRead.Uid(statement, 0),
            ProductUid: InventoryRead.Uid(statement, 1),
            BatchUid: InventoryRead.OptionalUid(statement, 2),
            SerialUid: InventoryRead.OptionalUid(statement, 3),
            LocationUid: InventoryRead.Uid(statement, 4),
            QuantityDeltaScaled: SQLitePCL.raw.sqlite3_column_int64(statement, 5),
            UnitCostScaled: SQLitePCL.raw.sqlite3_column_int64(statement, 6),
            CostEffectScaled: SQLitePCL.raw.sqlite3_column_int64(statement, 7),
            Basis: SQLitePCL.raw.sqlite3_column_int(statement, 8),
            Reason: SQLitePCL.raw.sqlite3_column_int(statement, 9),
            SourceType: SQLitePCL.raw.sqlite3_column_int(statement, 10),
            SourceUid: InventoryRead.Uid(statement, 11),
            CorrectsUid: InventoryRead.OptionalUid(statement, 12),
            UserUid: InventoryRead.Uid(statement, 13),
            RegisterUid: InventoryRead.OptionalUid(statement, 14),
            BusinessDayNumber: SQLitePCL.raw.sqlite3_column_int(statement, 15),
            OccurredAtMicroseconds: SQLitePCL.raw.sqlite3_column_int64(statement, 16));
    }

    /// <summary>
    /// Enum columns are cast back directly from their stored integers. The occurrence time is
    /// stored in microseconds and is divided by 1000 into Unix milliseconds with integer division,
    /// so for example 1,234,567 µs becomes 1,234 ms and the sub-millisecond part is dropped.
    /// </summary>
    private static StockLedgerEntry ToEntry(RawEntry row, Unit baseUnit, Currency currency)
    {
        return new StockLedgerEntry(
            Uid: row.Uid,
            ProductUid: row.ProductUid,
            LocationUid: row.LocationUid,
            BatchUid: row.BatchUid,
            SerialUid: row.SerialUid,
            QuantityDelta: Quantity.FromScaledUnits(row.QuantityDeltaScaled, baseUnit),
            UnitCostApplied: Money.FromScaledUnits(row.UnitCostScaled, currency),
            CostEffect: Money.FromScaledUnits(row.CostEffectScaled, currency),
            Basis: (CostBasis)row.Basis,
            Reason: (MovementReason)row.Reason,
            SourceType: (StockSourceType)row.SourceType,
            SourceUid: row.SourceUid,
            CorrectsUid: row.CorrectsUid,
            UserUid: row.UserUid,
            RegisterUid: row.RegisterUid,
            OccurredAt: DateTimeOffset.FromUnixTimeMilliseconds(row.OccurredAtMicroseconds / 1000),
            BusinessDay: DateOnly.FromDayNumber(row.BusinessDayNumber));
    }

    /// <summary>One ledger row before its unit is known, which is one more query away.</summary>
    private readonly record struct RawEntry(
        Guid Uid,
        Guid ProductUid,
        Guid? BatchUid,
        Guid? SerialUid,
        Guid LocationUid,
        long QuantityDeltaScaled,
        long UnitCostScaled,
        long CostEffectScaled,
        int Basis,
        int Reason,
        int SourceType,
        Guid SourceUid,
        Guid? CorrectsUid,
        Guid UserUid,
        Guid? RegisterUid,
        int BusinessDayNumber,
        long OccurredAtMicroseconds);
}
