/*
 * Loads every batch with positive stock for a product and for any product whose parent is that
 * product. It sums each batch's position quantities and classifies each batch's expiry against the
 * given day. Expiry thresholds come from the product first, then its category, then a default that
 * depends on batch tracking. The result lists the lots sorted by expiry and cut to the requested
 * count, with totals taken over all lots.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>Reads the stocked lots of a product and its variants from SQLite, with their expiry status.</summary>
[EditionFeature(Feature.LotTracking)]
public sealed class SqliteProductLotSource : IProductLotSource
{
    /// <summary>
    /// Quantity is stored scaled by one million. A batch yields one row per position, so one batch
    /// uid can appear in several rows. The parameter ?1 is used twice but bound once.
    /// </summary>
    private const string Sql = """
        SELECT b.uid, b.batch_no, b.expires_on, b.mrp_e4, b.received_cost_e4, bp.qty_e6,
               p.batch_tracked, p.expiry_return_days, p.expiry_discount_days, c.expiry_return_days, c.expiry_discount_days,
               coalesce(u.factor_to_base, 1)
        FROM batch b
        JOIN batch_position bp ON bp.batch_uid = b.uid
        JOIN product p ON p.uid = b.product_uid
        LEFT JOIN category c ON c.uid = p.category_uid
        LEFT JOIN unit u ON u.code = p.unit_code
        WHERE b.product_uid IN (SELECT uid FROM product WHERE uid = ?1 OR parent_uid = ?1)
          AND bp.qty_e6 > 0;
        """;

    private readonly DatastoreWriter writer;
    private readonly Currency currency;

    public SqliteProductLotSource(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    public ProductLots Read(Guid productUid, DateOnly today, int max)
    {
        var currency = this.currency;
        // The unit factor in column 11 is clamped to at least 1, so a zero or negative factor
        // cannot reach the division in the quantity step below.
        IReadOnlyList<LotRow> rows = writer.Read(connection => CatalogRead.Many(connection, Sql, statement => { SecurityRowStamp.BindUid(statement, 1, productUid); }, statement => new LotRow(
            InventoryRead.Uid(statement, 0), Text(statement, 1), Nullable(statement, 2), Nullable(statement, 3), Nullable(statement, 4),
            SQLitePCL.raw.sqlite3_column_int64(statement, 5), SQLitePCL.raw.sqlite3_column_int(statement, 6) == 1, Nullable(statement, 7), Nullable(statement, 8), Nullable(statement, 9), Nullable(statement, 10),
            Math.Max(1, SQLitePCL.raw.sqlite3_column_int64(statement, 11)))));
        var details = new List<ProductLotDetail>();
        decimal total = 0;
        decimal selling = 0;
        // Rows are grouped by batch uid so that a batch with several positions becomes a single
        // lot, with its non-summed fields taken from the first row.
        foreach (IGrouping<Guid, LotRow> group in rows.GroupBy(row => row.Uid))
        {
            LotRow row = group.First();
            // Example: positions of 1_500_000 and 1_000_000 with factor 5 give 2.5 / 5 = 0.5.
            decimal qty = group.Sum(item => item.Qty) / 1_000_000m / row.UnitFactor;
            // The column holds a day number for DateOnly.FromDayNumber. A null column means the
            // lot has no expiry date, so its days-left value is also null.
            DateOnly? expires = row.ExpiresOn is { } ticks ? DateOnly.FromDayNumber((int)ticks) : null;
            // A product-level setting overrides the category setting, and the category setting
            // applies only when the product column is null.
            int? returnDays = (row.ProductReturn ?? row.CategoryReturn) is { } returnValue ? (int)returnValue : null;
            int? discountDays = (row.ProductDiscount ?? row.CategoryDiscount) is { } discountValue ? (int)discountValue : null;
            int nearDays = discountDays ?? StockListComputation.NearExpiryDaysFor(row.BatchTracked);
            ExpiryStatus status = ExpiryClassification.Classify(expires, today, returnDays, nearDays);
            details.Add(new ProductLotDetail(row.Uid, row.Number, expires, qty, status, expires is { } date ? date.DayNumber - today.DayNumber : null,
                row.Mrp is { } mrp ? Money.FromScaledUnits(mrp, currency) : null, row.Cost is { } cost ? Money.FromScaledUnits(cost, currency) : null));
            total += qty;
            // Expired lots count toward the total quantity but not toward the selling quantity.
            if (status != ExpiryStatus.Expired) selling += qty;
        }
        // False sorts before true, so dated lots come first, earliest expiry first. Undated lots
        // come last, and ties are broken by ordinal lot number.
        IReadOnlyList<ProductLotDetail> ordered = details.OrderBy(lot => lot.ExpiresOn is null).ThenBy(lot => lot.ExpiresOn).ThenBy(lot => lot.LotNumber, StringComparer.Ordinal).ToList();
        // A negative max returns no lots. The count and both totals cover every lot, not just the
        // ones returned.
        return new ProductLots([.. ordered.Take(Math.Max(0, max))], ordered.Count, total, selling);
    }

    /// <summary>
    /// A SQL NULL becomes null instead of the 0 that sqlite3_column_int64 would return.
    /// </summary>
    private static long? Nullable(SQLitePCL.sqlite3_stmt statement, int index) => SQLitePCL.raw.sqlite3_column_type(statement, index) == SQLitePCL.raw.SQLITE_NULL ? null : SQLitePCL.raw.sqlite3_column_int64(statement, index);
    private static string Text(SQLitePCL.sqlite3_stmt statement, int index) => SQLitePCL.raw.sqlite3_column_type(statement, index) == SQLitePCL.raw.SQLITE_NULL ? string.Empty : SQLitePCL.raw.sqlite3_column_text(statement, index).utf8_to_string();
    private sealed record LotRow(Guid Uid, string Number, long? ExpiresOn, long? Mrp, long? Cost, long Qty, bool BatchTracked, long? ProductReturn, long? ProductDiscount, long? CategoryReturn, long? CategoryDiscount, long UnitFactor);
}
