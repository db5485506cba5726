/*
 * Returns, for a set of product uids, the lots of each product that are in stock, with each lot's
 * price and on-hand quantity. The uids are deduplicated and queried in chunks inside one read on
 * the datastore writer, and each query sums position quantities per available batch. The rows are
 * then sized in memory: each unit code is resolved through the unit store once, and its base unit
 * sizes the scaled quantity. A product appears in the result only when at least one of its lots
 * qualifies.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

public sealed class SqliteProductLotStockQuery : IProductLotStockQuery
{
    /// <summary>
    /// Caps how many uids one statement binds, so 1,000 products run as three queries of 400, 400
    /// and 200.
    /// </summary>
    private const int Chunk = 400;
    private readonly DatastoreWriter writer;
    private readonly IUnitStore units;
    private readonly Currency currency;

    public SqliteProductLotStockQuery(DatastoreWriter writer, IUnitStore units, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(units);
        this.writer = writer;
        this.units = units;
        this.currency = currency;
    }

    public IReadOnlyDictionary<Guid, IReadOnlyList<LotInStock>> LotsInStock(IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);

        // Removing duplicates keeps a uid from being bound twice and its lots from being added
        // twice. An empty input returns an empty map without reading the datastore.
        var wanted = productUids.Distinct().ToArray();
        if (wanted.Length == 0)
        {
            return new Dictionary<Guid, IReadOnlyList<LotInStock>>();
        }

        // Each available lot of the named products, its on-hand quantity and the unit that sizes it.
        // The position rows are grouped by batch and only the groups with a positive sum are kept.
        var rows = writer.Read(connection =>
        {
            var read = new List<LotRow>();

            foreach (var chunk in wanted.Chunk(Chunk))
            {
                var placeholders = new SqlArguments();
                // Each uid goes into the argument set, and the texts that Add returns are joined
                // with commas to form the IN list.
                var inList = string.Join(",", chunk.Select(placeholders.Add));

                // (expires_on IS NULL) sorts dated lots first, by earliest expiry, and undated
                // lots last, with batch number breaking ties. A product's rows all come from one
                // chunk, so its list keeps this order.
                SqlitePurchaseOrderReads.Read(connection,
                    $"""
                     SELECT b.product_uid, p.unit_code, b.uid, b.mrp_e4, SUM(position.qty_e6)
                     FROM batch b
                     JOIN batch_position position ON position.batch_uid = b.uid
                     JOIN product p ON p.uid = b.product_uid
                     WHERE b.state = 1 AND b.product_uid IN ({inList})
                     GROUP BY b.uid
                     HAVING SUM(position.qty_e6) > 0
                     ORDER BY (b.expires_on IS NULL), b.expires_on, b.batch_no;
                     """,
                    placeholders,
                    row => read.Add(new LotRow(
                        ProcurementRead.Uid(row, 0),
                        ProcurementRead.Text(row, 1),
                        ProcurementRead.Uid(row, 2),
                        CatalogRead.NullableMoney(row, 3, currency),
                        SQLitePCL.raw.sqlite3_column_int64(row, 4))));
            }

            return read;
        });

        // Caches resolved units by code and shadows the field, which is reached as this.units, so
        // a code shared by many rows is looked up once.
        var units = new Dictionary<string, Unit>();
        var lots = new Dictionary<Guid, List<LotInStock>>();

        foreach (var row in rows)
        {
            if (!units.TryGetValue(row.UnitCode, out var unit))
            {
                // The store's Find is passed as the resolver ToUnit uses. A code with no entry
                // aborts the whole call rather than skipping the lot.
                unit = this.units.Find(row.UnitCode)?.ToUnit(this.units.Find)
                    ?? throw new InvalidOperationException(
                        $"Product {row.ProductUid} names unit '{row.UnitCode}', which is not in the unit catalogue. A lot's quantity cannot be sized without it (CAT-UOM-002, CAT-UOM-005).");

                units[row.UnitCode] = unit;
            }

            if (!lots.TryGetValue(row.ProductUid, out var entry))
            {
                entry = new List<LotInStock>();
                lots[row.ProductUid] = entry;
            }

            entry.Add(new LotInStock(row.BatchUid, row.Mrp, Quantity.FromScaledUnits(row.QuantityScaled, unit.BaseUnit)));
        }

        // A product with no available lot of positive quantity gets no key at all, not an empty
        // list.
        return lots.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<LotInStock>)pair.Value);
    }

    private readonly record struct LotRow(Guid ProductUid, string UnitCode, Guid BatchUid, Money? Mrp, long QuantityScaled);
}
