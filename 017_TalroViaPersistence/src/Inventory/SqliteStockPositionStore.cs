/*
 * Answers stock questions from the stock_position table: the valuation of one product at one
 * location, its spread over locations for one or many products, whether a product or a location
 * holds any stock, the shop-wide value, and how many products each location holds. Every query
 * runs through the writer's Read with one prepared statement, which is finalised in a finally
 * block. Stored value and quantity integers become a StockValuation or Money using the currency
 * given at construction and, for quantities, the base unit the caller supplies, because the
 * queries read no unit.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// Reads (product, location) stock positions from the datastore.
/// </summary>
/// <remarks>
/// A (product, location) pair with no position row reads as empty.
/// </remarks>
public sealed class SqliteStockPositionStore : IStockPositionQuery
{
    private readonly DatastoreWriter writer;
    /// <summary>
    /// This currency is applied to every value read, so all valuations from one store share a
    /// single currency.
    /// </summary>
    private readonly Currency currency;

    /// <summary>
    /// Creates the position store over its single database.
    /// </summary>
    /// <param name="writer">The datastore writer.</param>
    /// <param name="currency">The cost currency.</param>
    public SqliteStockPositionStore(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <inheritdoc />
    public StockValuation At(Guid productUid, Guid locationUid, Unit baseUnit)
    {
        // This is checked before the query runs because baseUnit is needed for both the found
        // result and the empty one.
        ArgumentNullException.ThrowIfNull(baseUnit);

        return this.Read(connection =>
        {
            SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT total_value_e4, total_qty_e6\n"
                + "FROM stock_position\n"
                + "WHERE product_uid = ?1 AND location_uid = ?2;");

            try
            {
                SecurityRowStamp.BindUid(statement, 1, productUid);
                SecurityRowStamp.BindUid(statement, 2, locationUid);
                return SqliteCall.Step(statement, connection.Handle)
                    ? StockValuation.FromStored(
                        SQLitePCL.raw.sqlite3_column_int64(statement, 0),
                        SQLitePCL.raw.sqlite3_column_int64(statement, 1),
                        baseUnit,
                        this.currency)
                    : StockValuation.Empty(baseUnit, this.currency);
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(statement);
            }
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<LocationStock> AcrossLocations(Guid productUid, Unit baseUnit)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);

        return this.Read(connection =>
        {
            List<LocationStock> lines = [];
            // Ordering by location uid keeps the list in the same order between calls; a location
            // with no row for the product is absent rather than listed as empty.
            SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT location_uid, total_value_e4, total_qty_e6\n"
                + "FROM stock_position\n"
                + "WHERE product_uid = ?1\n"
                + "ORDER BY location_uid;");

            try
            {
                SecurityRowStamp.BindUid(statement, 1, productUid);
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    lines.Add(new LocationStock(
                        InventoryRead.Uid(statement, 0),
                        StockValuation.FromStored(
                            SQLitePCL.raw.sqlite3_column_int64(statement, 1),
                            SQLitePCL.raw.sqlite3_column_int64(statement, 2),
                            baseUnit,
                            this.currency)));
                }
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(statement);
            }

            return lines;
        });
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, IReadOnlyList<LocationStock>> AcrossLocationsMany(
        IReadOnlyList<ProductBaseUnit> products)
    {
        ArgumentNullException.ThrowIfNull(products);
        // An empty request returns an empty dictionary without touching the datastore.
        if (products.Count == 0)
        {
            return new Dictionary<Guid, IReadOnlyList<LocationStock>>();
        }

        // Keying by product uid collapses duplicate requests, with the last entry's base unit
        // winning, so the IN list binds each uid once.
        Dictionary<Guid, Unit> unitsByProduct = [];
        foreach (ProductBaseUnit product in products)
        {
            ArgumentNullException.ThrowIfNull(product.BaseUnit);
            unitsByProduct[product.ProductUid] = product.BaseUnit;
        }

        // Builds one numbered placeholder per distinct product; for example, three products give
        // ?1,?2,?3. Only these markers go into the SQL text, and the uids themselves are bound
        // later.
        string placeholders = string.Join(
            ',',
            Enumerable.Range(1, unitsByProduct.Count).Select(index => FormattableString.Invariant($"?{index}")));
        string sql = FormattableString.Invariant($"""
            SELECT product_uid, location_uid, total_value_e4, total_qty_e6
            FROM stock_position
            WHERE product_uid IN ({placeholders})
            ORDER BY product_uid, location_uid;
            """);
        // These uids come from the same key collection as the placeholder count, so uids[i] binds
        // to ?{i+1} and both have the same length.
        Guid[] uids = unitsByProduct.Keys.ToArray();
        return this.Read(connection =>
        {
            Dictionary<Guid, IReadOnlyList<LocationStock>> byProduct = [];
            SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, sql);
            try
            {
                for (int index = 0; index < uids.Length; index++)
                {
                    SecurityRowStamp.BindUid(statement, index + 1, uids[index]);
                }

                while (SqliteCall.Step(statement, connection.Handle))
                {
                    Guid productUid = InventoryRead.Uid(statement, 0);
                    // The IN filter already limits rows to the requested products; this lookup
                    // also yields the base unit used to value each row.
                    if (unitsByProduct.TryGetValue(productUid, out Unit? baseUnit))
                    {
                        // A product's list is created on its first row, so a product with no
                        // position rows gets no entry at all instead of an empty list, and callers
                        // must handle a missing key. The cast when adding is sound because every
                        // list stored here is a List created in this block.
                        if (!byProduct.TryGetValue(productUid, out IReadOnlyList<LocationStock>? lines))
                        {
                            lines = new List<LocationStock>();
                            byProduct[productUid] = lines;
                        }

                        ((List<LocationStock>)lines).Add(new LocationStock(
                            InventoryRead.Uid(statement, 1),
                            StockValuation.FromStored(
                                SQLitePCL.raw.sqlite3_column_int64(statement, 2),
                                SQLitePCL.raw.sqlite3_column_int64(statement, 3),
                                baseUnit,
                                this.currency)));
                    }
                }
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(statement);
            }

            return byProduct;
        });
    }

    /// <inheritdoc />
    public bool HoldsStock(Guid productUid) => this.AnyNonZero(
        "SELECT 1 FROM stock_position WHERE product_uid = ?1 AND total_qty_e6 <> 0 LIMIT 1;",
        productUid);

    /// <inheritdoc />
    public bool LocationHoldsStock(Guid locationUid) => this.AnyNonZero(
        "SELECT 1 FROM stock_position WHERE location_uid = ?1 AND total_qty_e6 <> 0 LIMIT 1;",
        locationUid);

    /// <inheritdoc />
    public Money ShopStockValue()
        => this.Read(connection =>
        {
            // An aggregate without GROUP BY returns one row even on an empty table, and COALESCE
            // turns the NULL sum of no rows into 0, so an empty table gives zero money.
            SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT COALESCE(sum(total_value_e4), 0) FROM stock_position;");
            try
            {
                return SqliteCall.Step(statement, connection.Handle)
                    ? Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 0), this.currency)
                    : Money.Zero(this.currency);
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(statement);
            }
        });

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, int> ProductsHeldByLocation()
        => this.Read(connection =>
        {
            Dictionary<Guid, int> counts = [];
            // Positions with zero quantity are filtered out before grouping, so a location whose
            // positions are all zero does not appear. For example, a location with rows of 5, 0
            // and -2 counts 2.
            SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT location_uid, count(*) FROM stock_position WHERE total_qty_e6 <> 0 GROUP BY location_uid;");
            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    counts[InventoryRead.Uid(statement, 0)] = SQLitePCL.raw.sqlite3_column_int(statement, 1);
                }
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(statement);
            }

            return counts;
        });

    /// <summary>
    /// Returns whether the query yields any row. The callers' &lt;&gt; 0 filter means negative
    /// positions count as holding stock, and LIMIT 1 stops at the first match.
    /// </summary>
    private bool AnyNonZero(string sql, Guid uid)
        => this.Read(connection =>
        {
            SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, sql);
            try
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                return SqliteCall.Step(statement, connection.Handle);
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(statement);
            }
        });

    /// <summary>
    /// Every query in the class goes through this single call on the writer.
    /// </summary>
    private TResult Read<TResult>(Func<DatastoreConnection, TResult> work) => this.writer.Read(work);
}
