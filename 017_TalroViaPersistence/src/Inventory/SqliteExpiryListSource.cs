/*
 * Reads every batch position holding a positive quantity from SQLite in one joined query, ordered
 * by product and then by expiry, and turns each row into an ExpiryConsignment. Holding runs the
 * query through the writer's Read call and maps the columns into a private RawConsignment record.
 * It then resolves each product's unit code to a base unit through the unit store, caching the
 * result per code for that call. Return and discount windows take the product's value, or else its
 * category's. Stock position totals fall back to zero when there is no position row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// SQLite-backed source for the expiry listing. A
/// consignment is held where it has quantity; its product is the product
/// that holds it; its return and discount windows are the product's own,
/// falling back to its category's. Layer 3 builds the list.
/// </summary>
/// <remarks>
/// Reads <c>ix_batch_product_expiry</c> on <c>batch</c> (one index both
/// groups by product and orders by expiry) and the single-row keyed
/// <c>batch_position</c>, <c>product</c>, <c>category</c>, <c>location</c>
/// and <c>stock_position</c>s — every read keyed, not a scan, reached
/// through the one writer connection.
/// </remarks>
[EditionFeature(Feature.ExpiryManagement)]
public sealed class SqliteExpiryListSource : IExpiryListSource
{
    /// <summary>
    /// Column order here must match the ordinals read in Holding, so adding or moving a column
    /// shifts every index after it. INDEXED BY makes SQLite refuse to prepare the statement if that
    /// index is missing or unusable. The LEFT JOINs keep rows with no category, location or stock
    /// position.
    /// </summary>
    private const string Sql =
        "SELECT b.uid, b.batch_no, b.product_uid, p.name, p.sku, p.unit_code, p.batch_tracked,"
        + "\n       b.expires_on, b.manufactured_on, b.supplier_uid,"
        + "\n       bp.location_uid, l.name, bp.qty_e6,"
        + "\n       COALESCE(p.expiry_return_days, c.expiry_return_days),"
        + "\n       COALESCE(p.expiry_discount_days, c.expiry_discount_days),"
        + "\n       COALESCE(sp.total_qty_e6, 0), COALESCE(sp.total_value_e4, 0)"
        + "\nFROM batch b INDEXED BY ix_batch_product_expiry"
        + "\nJOIN batch_position bp ON bp.batch_uid = b.uid"
        + "\nJOIN product p ON p.uid = b.product_uid"
        + "\nLEFT JOIN category c ON c.uid = p.category_uid"
        + "\nLEFT JOIN location l ON l.uid = bp.location_uid"
        + "\nLEFT JOIN stock_position sp ON sp.product_uid = b.product_uid AND sp.location_uid = bp.location_uid"
        + "\nWHERE bp.qty_e6 > 0"
        + "\nORDER BY b.product_uid, b.expires_on;";

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Queried by unit code in Holding; its Find is also handed to ToUnit as the resolver for other
    /// units.
    /// </summary>
    private readonly IUnitStore units;

    /// <summary>Binds the source to the writer connection and the reads' store.</summary>
    public SqliteExpiryListSource(
        DatastoreWriter writer, IUnitStore units, Currency currency)
    {
        System.ArgumentNullException.ThrowIfNull(writer);
        System.ArgumentNullException.ThrowIfNull(units);
        this.writer = writer;
        this.units = units;
        Currency = currency;
    }

    /// <inheritdoc />
    public Currency Currency { get; }

    /// <inheritdoc />
    public IReadOnlyList<ExpiryConsignment> Holding()
    {
        // Each ordinal follows the SELECT list above. Column 6 counts as true only when it is
        // exactly 1, so any other integer is false. Columns 15 and 16 come from COALESCE and are 0
        // when there is no stock_position row for that product and location.
        var raw = this.writer.Read(static connection => CatalogRead.Many(
            connection, Sql, null, statement => new RawConsignment(
                InventoryRead.Uid(statement, 0),
                SqliteStockNameDirectory.Text(statement, 1),
                InventoryRead.Uid(statement, 2),
                SqliteStockNameDirectory.Text(statement, 3),
                SqliteStockNameDirectory.Text(statement, 4),
                SqliteStockNameDirectory.Text(statement, 5),
                SQLitePCL.raw.sqlite3_column_int(statement, 6) == 1,
                Day(statement, 7),
                Day(statement, 8),
                InventoryRead.OptionalUid(statement, 9),
                InventoryRead.Uid(statement, 10),
                SqliteStockNameDirectory.Text(statement, 11),
                SQLitePCL.raw.sqlite3_column_int64(statement, 12),
                Int(statement, 13),
                Int(statement, 14),
                SQLitePCL.raw.sqlite3_column_int64(statement, 15),
                SQLitePCL.raw.sqlite3_column_int64(statement, 16))));

        // The cache lives for one Holding call and compares codes ordinally, so codes that differ
        // only in case are separate keys. The first row with a code calls Find, converts the
        // result and keeps its BaseUnit, and later rows reuse it. If Find or the conversion yields
        // null, the throw fails the whole listing rather than skipping the row.
        var unitsByCode = new Dictionary<string, Unit>(StringComparer.Ordinal);
        // The collection expression enumerates the deferred Select immediately, so all unit
        // lookups and any throw happen here. Rows keep the query's product-then-expiry order.
        return
        [
            .. raw.Select(row => new ExpiryConsignment(
                row.BatchUid,
                row.BatchNo,
                row.ProductUid,
                row.ProductName,
                row.Sku,
                unitsByCode.TryGetValue(row.UnitCode, out var productUnit)
                    ? productUnit
                    : (unitsByCode[row.UnitCode] = this.units.Find(row.UnitCode)?.ToUnit(this.units.Find)?.BaseUnit
                        ?? throw new InvalidOperationException(FormattableString.Invariant(
                            $"Product {row.ProductUid} names unit '{row.UnitCode}', which is not in the unit catalogue (CAT-UOM-002)."))),
                row.BatchTracked,
                row.ExpiresOn,
                row.ManufacturedOn,
                row.SupplierUid,
                row.LocationUid,
                row.LocationName,
                row.QuantityScaled,
                row.ReturnDays,
                row.DiscountDays,
                row.PositionQuantityScaled,
                row.PositionValueScaled)),
        ];
    }

    /// <summary>
    /// A date is stored as a day number for DateOnly.FromDayNumber, and a NULL column gives null. A
    /// value outside DateOnly's range makes FromDayNumber throw.
    /// </summary>
    private static DateOnly? Day(SQLitePCL.sqlite3_stmt statement, int index) =>
        SQLitePCL.raw.sqlite3_column_type(statement, index) == SQLitePCL.raw.SQLITE_NULL
            ? null
            : DateOnly.FromDayNumber(SQLitePCL.raw.sqlite3_column_int(statement, index));

    /// <summary>
    /// Used for the coalesced window columns, so null means neither the product nor its category
    /// sets that window.
    /// </summary>
    private static int? Int(SQLitePCL.sqlite3_stmt statement, int index) =>
        SQLitePCL.raw.sqlite3_column_type(statement, index) == SQLitePCL.raw.SQLITE_NULL
            ? null
            : SQLitePCL.raw.sqlite3_column_int(statement, index);

    /// <summary>One raw consignment row, units not yet resolved.</summary>
    private sealed record RawConsignment(
        Guid BatchUid,
        string BatchNo,
        Guid ProductUid,
        string ProductName,
        string Sku,
        string UnitCode,
        bool BatchTracked,
        DateOnly? ExpiresOn,
        DateOnly? ManufacturedOn,
        Guid? SupplierUid,
        Guid LocationUid,
        string LocationName,
        long QuantityScaled,
        int? ReturnDays,
        int? DiscountDays,
        long PositionQuantityScaled,
        long PositionValueScaled);
}
