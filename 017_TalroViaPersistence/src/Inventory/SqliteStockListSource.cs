/*
 * Builds a stock list snapshot from the SQLite datastore in two phases. ReadRaw runs every query
 * inside one writer.Read callback and returns plain rows. Complete then turns each product's unit
 * code into a unit through the unit store and packages all rows with the configured currency. The
 * scope decides which optional queries run: levels only when requested, consignments only with an
 * expiry horizon, barcodes only with a non-empty probe. Locations are limited to the scope's
 * branch, while products, positions and categories are read in full.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using TalroVia.Core.Monetary;

namespace TalroVia.Persistence.Inventory;

public sealed class SqliteStockListSource : IStockListSource
{
    /// <summary>
    /// Writer and units are rejected when null; currency is stored as given.
    /// </summary>
    public SqliteStockListSource(DatastoreWriter writer, IUnitStore units, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(units);
        this.writer = writer;
        this.units = units;
        this.currency = currency;
    }
    private readonly DatastoreWriter writer;
    private readonly IUnitStore units;
    private readonly Currency currency;

    /// <summary>
    /// Keeps only rows whose type is 1 and that no other product names as parent, so a product with
    /// children is left out. The last column is true when either image column holds a value.
    /// </summary>
    private const string ProductsSql = """
SELECT p.uid, p.name, p.name_urdu, p.variant_key, p.parent_uid, p.sku, p.product_code,
       p.unit_code, p.category_uid, p.batch_tracked, p.expiry_tracked,
       p.serial_capture_mode, p.state, (p.image IS NOT NULL OR p.image_hash IS NOT NULL)
FROM product p
WHERE p.type = 1
  AND NOT EXISTS (SELECT 1 FROM product child WHERE child.parent_uid = p.uid);
""";

    /// <summary>
    /// SQL NULL becomes an empty string, so nullable string fields built from it get "" rather than
    /// null.
    /// </summary>
    private static string Text(SQLitePCL.sqlite3_stmt statement, int index)
        => raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? string.Empty : raw.sqlite3_column_text(statement, index).utf8_to_string();

    public StockListSnapshot Read(StockListScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // ReadRaw runs inside the callback and Complete runs after it returns, so unit lookups
        // happen outside the connection callback.
        return Complete(writer.Read(connection => { return ReadRaw(connection, scope); }));
    }

    internal sealed record RawProduct(Guid Uid, string Name, string? NameUrdu, string? VariantKey, Guid? ParentUid, string? Sku, string? ProductCode, string UnitCode, Guid? CategoryUid, bool BatchTracked, bool ExpiryTracked, SerialCaptureMode SerialCaptureMode, bool IsArchived, bool HasImage);

    internal sealed record StockListRaw(IReadOnlyList<RawProduct> Products, IReadOnlyList<StockListPosition> Positions, IReadOnlyList<StockListLevel> Levels, IReadOnlyList<StockListConsignment> Consignments, IReadOnlyList<StockLocationFacts> Locations, IReadOnlyList<StockCategoryFacts> Categories, IReadOnlyList<Guid> Barcodes);

    internal static StockListRaw ReadRaw(DatastoreConnection connection, StockListScope scope)
    {
        // Flags count as set only when the column equals exactly 1, and a state of 2 marks the
        // product archived. The serial capture mode is cast directly from its integer.
        IReadOnlyList<RawProduct> products = CatalogRead.Many(connection, ProductsSql, null, statement => new RawProduct(InventoryRead.Uid(statement, 0), Text(statement, 1)!, Text(statement, 2), Text(statement, 3), InventoryRead.OptionalUid(statement, 4), Text(statement, 5), Text(statement, 6), Text(statement, 7)!, InventoryRead.OptionalUid(statement, 8), raw.sqlite3_column_int(statement, 9) == 1, raw.sqlite3_column_int(statement, 10) == 1, (SerialCaptureMode)raw.sqlite3_column_int(statement, 11), raw.sqlite3_column_int(statement, 12) == 2, raw.sqlite3_column_int(statement, 13) == 1));
        // Quantity and value are carried as raw 64-bit integers, unscaled.
        IReadOnlyList<StockListPosition> positions = CatalogRead.Many(connection, "SELECT product_uid, location_uid, total_qty_e6, total_value_e4 FROM stock_position;", null, statement => new StockListPosition(InventoryRead.Uid(statement, 0), InventoryRead.Uid(statement, 1), raw.sqlite3_column_int64(statement, 2), raw.sqlite3_column_int64(statement, 3)));
        IReadOnlyList<StockListLevel> levels = scope.IncludeLevels ? CatalogRead.Many(connection, "SELECT product_uid, location_uid, minimum_e6, reorder_point_e6,\n       reorder_quantity_e6\nFROM replenishment;", null, statement => new StockListLevel(InventoryRead.Uid(statement, 0), InventoryRead.Uid(statement, 1), raw.sqlite3_column_int64(statement, 2), raw.sqlite3_column_int64(statement, 3), raw.sqlite3_column_int64(statement, 4))) : [];
        // The horizon is compared as a day number and is inclusive. For example, with a horizon of
        // day 739000, a batch expiring on day 739000 is read, and so is any batch position with a
        // quantity above zero.
        IReadOnlyList<StockListConsignment> consignments = scope.ExpiryHorizon is { } horizon ? CatalogRead.Many(connection, "SELECT b.product_uid, bp.location_uid, b.expires_on, bp.qty_e6\nFROM batch b\nJOIN batch_position bp ON bp.batch_uid = b.uid\nWHERE b.expires_on <= ?1 AND bp.qty_e6 > 0;", statement => raw.sqlite3_bind_int(statement, 1, horizon.DayNumber), statement => new StockListConsignment(InventoryRead.Uid(statement, 0), InventoryRead.Uid(statement, 1), DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 2)), raw.sqlite3_column_int64(statement, 3))) : [];
        // Only locations of the scope's branch are read, with the branch uid bound as parameter 1.
        IReadOnlyList<StockLocationFacts> locations = CatalogRead.Many(connection, "SELECT uid, name, kind, is_archived FROM location WHERE branch_uid = ?1;", statement => SecurityRowStamp.BindUid(statement, 1, scope.BranchUid), statement => new StockLocationFacts(InventoryRead.Uid(statement, 0), Text(statement, 1)!, (LocationKind)raw.sqlite3_column_int(statement, 2), raw.sqlite3_column_int(statement, 3) == 1));
        IReadOnlyList<StockCategoryFacts> categories = CatalogRead.Many(connection, "SELECT uid, parent_uid, name FROM category;", null, statement => new StockCategoryFacts(InventoryRead.Uid(statement, 0), InventoryRead.OptionalUid(statement, 1), Text(statement, 2)!));
        // A null or empty probe skips the query and yields an empty list. Otherwise the barcode
        // value must match exactly.
        IReadOnlyList<Guid> barcodes = scope.BarcodeProbe is { Length: > 0 } probe ? CatalogRead.Many(connection, "SELECT product_uid FROM product_barcode WHERE value = ?1;", statement => raw.sqlite3_bind_text(statement, 1, probe), statement => InventoryRead.Uid(statement, 0)) : [];
        return new StockListRaw(products, positions, levels, consignments, locations, categories, barcodes);
    }

    internal StockListSnapshot Complete(StockListRaw found)
    {
        ArgumentNullException.ThrowIfNull(found);
        // Caches resolved units by unit code under ordinal comparison, so each distinct code is
        // looked up once per call. Codes differing only in case resolve separately.
        Dictionary<string, TalroVia.Core.Quantities.Unit> units_ = new(StringComparer.Ordinal);
        List<StockListProductFacts> products = new(found.Products.Count);
        foreach (RawProduct raw in found.Products)
        {
            // A unit that is not catalogued cannot be sized, which makes it
            // an integrity breach rather than a
            // display default. Fail at the boundary that reads the row.
            if (!units_.TryGetValue(raw.UnitCode, out TalroVia.Core.Quantities.Unit? unit))
            {
                // The code is found in the store, converted with the same Find as resolver, and
                // reduced to its base unit. A null at any step throws and aborts the whole
                // snapshot.
                unit = units.Find(raw.UnitCode)?.ToUnit(units.Find)?.BaseUnit
                    ?? throw new InvalidOperationException(FormattableString.Invariant(
                        $"Product {raw.Uid} names unit '{raw.UnitCode}', which is not in the unit catalogue; its stock cannot be sized (CAT-UOM-002, CAT-UOM-005)."));
                units_[raw.UnitCode] = unit;
            }
            products.Add(new StockListProductFacts(raw.Uid, raw.Name, raw.NameUrdu, raw.VariantKey, raw.ParentUid, raw.Sku, raw.ProductCode, unit, raw.CategoryUid, raw.BatchTracked, raw.ExpiryTracked, raw.SerialCaptureMode, raw.IsArchived, raw.HasImage));
        }
        // Barcode product uids collapse into a set, so a product matched by several barcode rows
        // appears once.
        return new StockListSnapshot(currency, products, found.Positions, found.Levels, found.Consignments, found.Locations, found.Categories, found.Barcodes.ToHashSet());
    }
}
