/*
 * Supplies the rows for printing price lists, one per printable product, with a display name and
 * stock flag. A single writer.Read callback runs two queries on one connection. The first reads
 * every product that has no children, and the second reads every variant's characteristic values.
 * The characteristic values are grouped by product, and each product row becomes a
 * PrintableProduct whose name may combine its parent's name with those values. No ORDER BY is
 * used, so the order of the output follows the row order SQLite returns.
 */
using TalroVia.Application.PriceLists;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

[EditionFeature(Feature.BasicPriceLists)]
public sealed class SqlitePrintableProductSource(DatastoreWriter writer) : IPrintableProductSource
{
    // Only rows without variants are read: a family is never printed itself,
    // and every variant appends its selected characteristic values to the
    // family's name.
    private const string ProductsSql = """
        SELECT p.uid, p.name, p.parent_uid, parent.name,
               CASE WHEN u.abbreviation IS NULL OR u.abbreviation = '' THEN p.unit_code ELSE u.abbreviation END,
               p.category_uid, p.brand_uid, p.state,
               CASE WHEN p.type <> 1 THEN 1
                    WHEN EXISTS (SELECT 1 FROM stock_position s WHERE s.product_uid = p.uid AND s.total_qty_e6 > 0) THEN 1
                    ELSE 0 END,
               p.price_tax_inclusive
        FROM product p
        LEFT JOIN unit u ON u.code = p.unit_code
        LEFT JOIN product parent ON parent.uid = p.parent_uid
        WHERE NOT EXISTS (SELECT 1 FROM product c WHERE c.parent_uid = p.uid);
        """;

    // LineName orders these per product by display order and then by the
    // characteristic itself, so two attributes that happen to share a display
    // order always print in the same order.
    private const string CoordinatesSql = """
        SELECT v.product_uid, a.display_order, a.uid, val.name
        FROM variant_attribute_value v
        JOIN product_attribute a ON a.uid = v.attribute_uid
        JOIN product_attribute_value val ON val.uid = v.value_uid;
        """;

    /// <summary>
    /// The state value that sets IsArchived in each printed row.
    /// </summary>
    private const int ArchivedState = 2;
    /// <summary>
    /// A null writer fails at construction rather than on the first Read.
    /// </summary>
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    public IReadOnlyList<PrintableProduct> Read()
    {
        (IReadOnlyList<Row> Rows, IReadOnlyList<Coordinate> Coordinates) read = writer.Read(connection => (
            CatalogRead.Many(connection, ProductsSql, null,
                statement => new Row(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), Text(statement, 1), CatalogRead.NullableUid(statement, 2), Text(statement, 3), Text(statement, 4),
                    CatalogRead.NullableUid(statement, 5), CatalogRead.NullableUid(statement, 6), raw.sqlite3_column_int(statement, 7) == ArchivedState,
                    raw.sqlite3_column_int(statement, 8) != 0, raw.sqlite3_column_int(statement, 9) != 0)),
            CatalogRead.Many(connection, CoordinatesSql, null,
                statement => new Coordinate(Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), raw.sqlite3_column_int(statement, 1),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)), Text(statement, 3)))));
        IReadOnlyList<Row> products = read.Rows;
        IReadOnlyList<Coordinate> coordinates = read.Coordinates;
        // A product with no characteristic rows gets an empty sequence from the lookup instead of
        // a missing key.
        ILookup<Guid, Coordinate> byVariant = coordinates.ToLookup(coordinate => coordinate.ProductUid);
        var result = new List<PrintableProduct>();
        // The stock column is 1 for any product type other than 1. For type 1 it is 1 only when
        // some stock position holds a positive total quantity.
        result.AddRange(products.Select(row => new PrintableProduct(
            row.Uid, LineName(row, byVariant[row.Uid]), row.UnitShort,
            row.CategoryUid, row.BrandUid, row.IsArchived, row.InStock, row.PriceIncludesTax)));

        return result.AsReadOnly();
    }

    private static string LineName(Row row, IEnumerable<Coordinate> coordinates)
    {
        // A row with no parent prints its own name. So does a row whose parent name is empty,
        // including a parent the LEFT JOIN did not find, because Text turns NULL into "".
        if (!row.ParentUid.HasValue || row.ParentName.Length == 0)
        {
            return row.Name;
        }

        // Sorting by attribute uid after display order makes ties print in a fixed order. Empty
        // value names are skipped. For example, parent "Shirt" with Red at order 1 and L at order
        // 2 gives "Shirt · Red / L".
        string[] values = [.. coordinates.OrderBy(coordinate => coordinate.DisplayOrder)
            .ThenBy(coordinate => coordinate.AttributeUid, Comparer<Guid>.Create(Uuid7Storage.Compare))
            .Select(coordinate => coordinate.ValueName).Where(name => name.Length > 0)];
        // If every value was empty or none exist, the variant falls back to its own stored name.
        return values.Length == 0
            ? row.Name
            : row.ParentName + " · " + string.Join(" / ", values);
    }

    /// <summary>
    /// Text maps a NULL column to an empty string, so names and units are never null downstream.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index)
        => raw.sqlite3_column_text(statement, index).utf8_to_string() ?? string.Empty;

    /// <summary>
    /// Row fields follow the column order of ProductsSql; a change to the SELECT list has to be
    /// matched in the constructor call in Read.
    /// </summary>
    private sealed record Row(Guid Uid, string Name, Guid? ParentUid, string ParentName, string UnitShort, Guid? CategoryUid,
        Guid? BrandUid, bool IsArchived, bool InStock, bool PriceIncludesTax);
    private sealed record Coordinate(Guid ProductUid, int DisplayOrder, Guid AttributeUid, string ValueName);
}
