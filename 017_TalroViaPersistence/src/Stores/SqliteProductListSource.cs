using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The product-list read, exposed through <see cref="IProductListSource"/> alone.
///
/// The snapshot holds the product rows, barcode presence, the sold-since set, categories and
/// brands, all read through the <see cref="DatastoreWriter"/>'s read connection.
/// </summary>
public sealed class SqliteProductListSource : IProductListSource
{
    /// <summary>
    /// Column order is positional: ReadOn reads these by index 0 to 19, so adding or moving a
    /// column shifts every later index. The image flag is true when the product has its own image
    /// or hash, or when it is a variant whose parent has one.
    /// </summary>
    private const string ProductsSql =
        """
        SELECT p.uid, p.name, p.sku, p.unit_code, p.retail_price_e4, p.category_uid, p.brand_uid, p.type, p.state,
               p.is_incomplete, p.tile_colour,
               (p.image IS NOT NULL OR p.image_hash IS NOT NULL
                OR (p.parent_uid IS NOT NULL AND EXISTS (
                    SELECT 1 FROM product m
                    WHERE m.uid = p.parent_uid AND (m.image IS NOT NULL OR m.image_hash IS NOT NULL)))),
               p.parent_uid, p.variant_key,
               p.expiry_tracked, p.batch_tracked, p.serial_capture_mode, p.occurred_at_utc,
               p.generic_name, p.salt_composition
        FROM product p;
        """;

    /// <summary>
    /// Counts only sales with status 0 on or after the given business day that have no void record;
    /// DISTINCT keeps each product once however many lines sold it.
    /// </summary>
    private const string SoldSinceSql =
        """
        SELECT DISTINCT l.product_uid
        FROM sale s
        JOIN sale_line l ON l.sale_uid = s.uid
        WHERE s.business_day >= ?1 AND s.status = 0
          AND NOT EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid = s.uid);
        """;

    /// <summary>
    /// Ordering by product, then attribute display order, then attribute uid fixes the word
    /// sequence per variant, so WithOptionWords can append in read order and ties in display order
    /// still come out the same way.
    /// </summary>
    private const string OptionWordsSql =
        """
        SELECT v.product_uid, val.name
        FROM variant_attribute_value v
        JOIN product_attribute a ON a.uid = v.attribute_uid
        JOIN product_attribute_value val ON val.uid = v.value_uid
        ORDER BY v.product_uid, a.display_order, v.attribute_uid;
        """;

    private readonly DatastoreWriter writer;
    private readonly Currency currency;

    public SqliteProductListSource(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <summary>
    /// The never-stocked read, wired by the composition root. When it is null the snapshot's
    /// never-stocked set stays empty.
    /// </summary>
    public Func<DatastoreConnection, IReadOnlySet<Guid>>? NeverStockedRead { get; set; }

    public ProductListSnapshot Read(DateOnly soldSince)
    {
        // Copies taken before the lambda so the whole snapshot, never-stocked set included, uses
        // the values present when Read began, even if NeverStockedRead is reassigned meanwhile.
        var money = currency;
        var never = NeverStockedRead;
        // Everything runs inside one writer.Read call on one connection, which is what keeps the
        // parts consistent with each other.
        return writer.Read(connection => ReadOn(connection, soldSince, money)
            with { NeverStocked = never?.Invoke(connection) ?? new HashSet<Guid>() });
    }

    internal static ProductListSnapshot ReadOn(DatastoreConnection connection, DateOnly soldSince, Currency currency)
    {
        var products = CatalogRead.Many(connection, ProductsSql, null, statement => new ProductListFacts(
            InventoryRead.Uid(statement, 0),
            Text(statement, 1),
            Text(statement, 2),
            Text(statement, 3),
            CatalogRead.NullableMoney(statement, 4, currency),
            InventoryRead.OptionalUid(statement, 5),
            InventoryRead.OptionalUid(statement, 6),
            (ProductType)raw.sqlite3_column_int(statement, 7),
            (ProductState)raw.sqlite3_column_int(statement, 8),
            raw.sqlite3_column_int(statement, 9) == 1,
            Text(statement, 10),
            raw.sqlite3_column_int(statement, 11) == 1,
            InventoryRead.OptionalUid(statement, 12),
            Text(statement, 13),
            Tracking(raw.sqlite3_column_int(statement, 14) == 1, raw.sqlite3_column_int(statement, 15) == 1,
                (SerialCaptureMode)raw.sqlite3_column_int(statement, 16)),
            SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 17)),
            null,
            Text(statement, 18),
            Text(statement, 19),
            null));
        // Only presence is kept: a product with several barcodes appears once in the set.
        var withBarcode = CatalogRead.Many(connection, "SELECT DISTINCT product_uid FROM product_barcode;",
            null, statement => InventoryRead.Uid(statement, 0)).ToHashSet();
        // A line sold with no product (an item typed at the counter) has no uid and marks nothing sold.
        var sold = CatalogRead.Many(connection, SoldSinceSql,
            statement => raw.sqlite3_bind_int(statement, 1, soldSince.DayNumber),
            statement => InventoryRead.OptionalUid(statement, 0)).OfType<Guid>().ToHashSet();
        var categories = CatalogRead.Many(connection,
            "SELECT uid, parent_uid, name, is_archived FROM category;", null, statement =>
            new ProductListCategory(InventoryRead.Uid(statement, 0), InventoryRead.OptionalUid(statement, 1),
                Text(statement, 2), raw.sqlite3_column_int(statement, 3) == 1));
        var brands = CatalogRead.Many(connection, "SELECT uid, name, is_archived FROM brand;",
            null, statement => new ProductListBrand(InventoryRead.Uid(statement, 0), Text(statement, 1),
                raw.sqlite3_column_int(statement, 2) == 1));
        // Option words go on first, then tags; each step only replaces its own member through
        // with, so the order does not lose either.
        return new ProductListSnapshot(
            WithTags(connection, WithOptionWords(connection, products)), withBarcode, sold, categories, brands);
    }

    // Auto-tags, bulk: one pass over product_tag, folded to product, attached per product.
    // A product with no tag is left as it is.
    private static IReadOnlyList<ProductListFacts> WithTags(DatastoreConnection connection,
        IReadOnlyList<ProductListFacts> products)
    {
        var tags = new Dictionary<Guid, List<string>>();
        foreach (var (product, tag) in CatalogRead.Many(connection,
            "SELECT product_uid, tag FROM product_tag ORDER BY product_uid, tag;", null, statement =>
                (InventoryRead.Uid(statement, 0), Text(statement, 1))))
        {
            // Tags read back as empty, which includes NULL through Text, are dropped rather than
            // attached.
            if (tag.Length == 0) continue;
            if (!tags.TryGetValue(product, out var list))
                tags[product] = list = [];
            list.Add(tag);
        }
        // With no tags at all the input list is returned as is, without a copy.
        if (tags.Count == 0) return products;
        var result = new List<ProductListFacts>(products.Count);
        foreach (var product in products)
            result.Add(tags.TryGetValue(product.Uid, out var list)
                ? product with { Tags = list }
                : product);
        return result;
    }

    // Option-value words per variant: one pass over the variant attribute values, in attribute
    // display order, folded to product — so "red s" finds child `t-shirt red s` through its value
    // sequence without the words ever becoming text.
    private static IReadOnlyList<ProductListFacts> WithOptionWords(DatastoreConnection connection,
        IReadOnlyList<ProductListFacts> products)
    {
        // When no product has a parent there are no variants, so the option-word query is skipped
        // entirely.
        if (!products.Any(p => p.ParentUid is not null)) return products;
        var words = new Dictionary<Guid, List<string>>();
            foreach (var (variant, name) in CatalogRead.Many(connection, OptionWordsSql, null, statement =>
                (InventoryRead.Uid(statement, 0), Text(statement, 1))))
            {
                // Empty or NULL value names add no word.
                if (name.Length == 0) continue;
                if (!words.TryGetValue(variant, out var list)) words[variant] = list = [];
                list.Add(name);
            }
        var result = new List<ProductListFacts>(products.Count);
        result.AddRange(products.Select(product => words.TryGetValue(product.Uid, out var list)
            ? product with { OptionWords = list }
            : product));
        return result;
    }

    /// <summary>
    /// Precedence is serial, then batch, then expiry: a product flagged for both batch and expiry
    /// reports Batch, and any serial mode other than Off wins over both.
    /// </summary>
    private static TrackingKind Tracking(bool expiry, bool batch, SerialCaptureMode serial) =>
        serial != SerialCaptureMode.Off ? TrackingKind.Serial
        : batch ? TrackingKind.Batch
        : expiry ? TrackingKind.Expiry : TrackingKind.None;

    /// <summary>
    /// NULL text columns come back as the empty string, never null, so callers can test Length
    /// without a null check.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? "" : raw.sqlite3_column_text(statement, index).utf8_to_string();
}
