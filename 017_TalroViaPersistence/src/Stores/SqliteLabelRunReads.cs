using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Procurement;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Reads the queries that shape the bulk label print run: the products in a category, the stock a location still holds, and the merchandise a supplier has delivered.
/// Licensed with <see cref="Feature.Printing"/>, since label printing is the feature these answers serve; the print run's own writes stay unlicensed, like any print.
/// All four reads run on the store's serial writer thread, so every read sees committed data and no connection drifts out of scope while its statement is still open.
/// </summary>
[EditionFeature(Feature.Printing)]
public sealed class SqliteLabelRunReads : ILabelRunReads
{
    private const int Chunk = 400;

    private readonly DatastoreWriter writer;

    public SqliteLabelRunReads(DatastoreWriter writer)
    {
        // A null writer fails here at construction rather than on the first read.
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public IReadOnlyList<Guid> ProductsInCategory(Guid categoryUid) =>
        writer.Read(connection => CatalogRead.Many(connection, """
            SELECT p.uid FROM product p
            WHERE p.category_uid = ?1 AND p.state = 1 AND p.type <> 3
              AND NOT EXISTS (SELECT 1 FROM product v WHERE v.parent_uid = p.uid)
            ORDER BY p.name COLLATE NOCASE;
            """, statement => SecurityRowStamp.BindUid(statement, 1, categoryUid),
            statement => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0))));

    /// <inheritdoc />
    public IReadOnlyList<LabelStockHeld> ProductsWithStock(Guid locationUid, Guid? categoryUid) =>
        writer.Read(connection =>
        {
            var parameters = new SqlArguments();
            var location = parameters.Add(locationUid);
            // The category filter and its parameter are added only when a category is given, so
            // the location always binds first and the category, when present, second.
            var category = categoryUid is { } uid ? $" AND p.category_uid = {parameters.Add(uid)}" : string.Empty;
            var held = new List<LabelStockHeld>();
            SqlitePurchaseOrderReads.Read(connection, $"""
                SELECT sp.product_uid, sp.total_qty_e6
                FROM stock_position sp
                JOIN product p ON p.uid = sp.product_uid
                WHERE sp.location_uid = {location} AND sp.total_qty_e6 > 0
                  AND p.state = 1 AND p.type <> 3
                  AND NOT EXISTS (SELECT 1 FROM product v WHERE v.parent_uid = p.uid){category}
                ORDER BY p.name COLLATE NOCASE;
                """, parameters, row => held.Add(new LabelStockHeld(
                ProcurementRead.Uid(row, 0),
                raw.sqlite3_column_int64(row, 1) / 1_000_000m)));
            return held;
        });

    /// <inheritdoc />
    public IReadOnlyList<LabelStockHeld> StockOf(Guid locationUid, IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        // An empty list would render "IN ()", which SQLite rejects, so it returns before any
        // statement is built.
        if (productUids.Count == 0)
        {
            return [];
        }
        return writer.Read(connection =>
        {
            var held = new List<LabelStockHeld>();
            // The same uid twice would match the same stock row twice and add a duplicate entry;
            // Distinct keeps one per product. Chunks of 400 plus the location keep each statement
            // at 401 bound parameters.
            foreach (var chunk in productUids.Distinct().Chunk(Chunk))
            {
                // Each chunk gets fresh arguments, so the location is bound again and numbering
                // restarts for every statement.
                var parameters = new SqlArguments();
                var location = parameters.Add(locationUid);
                var uids = string.Join(",", chunk.Select(parameters.Add));
                SqlitePurchaseOrderReads.Read(connection, $"""
                    SELECT product_uid, total_qty_e6
                    FROM stock_position
                    WHERE location_uid = {location} AND total_qty_e6 > 0 AND product_uid IN ({uids});
                    """, parameters, row => held.Add(new LabelStockHeld(
                    ProcurementRead.Uid(row, 0),
                    raw.sqlite3_column_int64(row, 1) / 1_000_000m)));
            }
            return held;
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<Guid> ProductsDeliveredBy(Guid supplierUid) =>
        writer.Read(connection =>
        {
            // Most recent delivery first; every product that ever arrived is a candidate, and the active filter below keeps only the ones that still sell.
            var delivered = SupplierDeliveries.Read(connection, supplierUid, null)
                .GroupBy(delivery => delivery.ProductUid)
                .Select(group => (ProductUid: group.Key, LastReceivedAtUtc: group.Max(delivery => delivery.ReceivedAtUtc)))
                .OrderByDescending(entry => entry.LastReceivedAtUtc)
                .Select(entry => entry.ProductUid)
                .ToArray();
            // An empty delivery history yields no chunks, so no statement runs and the result is
            // empty.
            var active = new HashSet<Guid>();
            foreach (var chunk in delivered.Chunk(Chunk))
            {
                var parameters = new SqlArguments();
                var uids = string.Join(",", chunk.Select(parameters.Add));
                // Unlike the category and stock reads, this checks only the active state, so types
                // and products with variants are kept.
                SqlitePurchaseOrderReads.Read(connection, $"SELECT uid FROM product WHERE state = 1 AND uid IN ({uids});", parameters,
                    row => active.Add(ProcurementRead.Uid(row, 0)));
            }
            var ordered = new List<Guid>();
            // Filtering the delivery-ordered array rather than the set keeps most-recent-first
            // order; the set only answers membership, since its own order follows query rows.
            ordered.AddRange(delivered.Where(active.Contains));
            return ordered.AsReadOnly();
        });
}
