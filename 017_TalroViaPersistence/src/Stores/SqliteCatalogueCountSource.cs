/*
 * Counts live products, those whose state is not 2, per category, per brand and per unit with
 * grouped queries on the product table, each run through the writer's Read. In the brand spread,
 * count(DISTINCT category_uid) skips NULL, so a brand's uncategorised products add to its product
 * count but not to its category count. Unit codes are compared ordinally, so codes differing only
 * in case stay separate keys.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Counts how the catalogue's live products spread over categories, brands and units, straight
/// from the <c>product</c> table; archived products (state 2) are not counted.
/// </summary>
public sealed class SqliteCatalogueCountSource : ICatalogueCountSource
{
    private readonly DatastoreWriter writer;

    /// <summary>The counts read through <paramref name="writer"/>.</summary>
    public SqliteCatalogueCountSource(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public CategoryProductCounts ProductsPerCategory() => writer.Read(connection =>
    {
        // Products without a category form a single NULL group, which is read as a null uid.
        var rows = CatalogRead.Many(
            connection,
            "SELECT category_uid, count(*) FROM product WHERE state <> 2 GROUP BY category_uid;",
            bind: null,
            statement => (Category: CatalogRead.NullableUid(statement, 0), Count: raw.sqlite3_column_int(statement, 1)));
        // The NULL group goes into the second figure, not the dictionary: 5 products in A, 3 in B
        // and 2 uncategorised give {A: 5, B: 3} and 2, or 0 when every product has a category.
        // GROUP BY keeps the keys unique, so ToDictionary never meets a duplicate.
        return new CategoryProductCounts(
            rows.Where(row => row.Category is not null).ToDictionary(row => row.Category!.Value, row => row.Count),
            rows.Where(row => row.Category is null).Sum(row => row.Count));
    });

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, BrandSpread> BrandSpreads() => writer.Read(connection =>
        (IReadOnlyDictionary<Guid, BrandSpread>)CatalogRead.Many(
            connection,
            "SELECT brand_uid, count(*), count(DISTINCT category_uid) FROM product "
            + "WHERE state <> 2 AND brand_uid IS NOT NULL GROUP BY brand_uid;",
            bind: null,
            statement => (Brand: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                Spread: new BrandSpread(raw.sqlite3_column_int(statement, 1), raw.sqlite3_column_int(statement, 2))))
            .ToDictionary(row => row.Brand, row => row.Spread));

    /// <inheritdoc />
    public IReadOnlyDictionary<string, int> ProductsPerUnit() => writer.Read(connection =>
        (IReadOnlyDictionary<string, int>)CatalogRead.Many(
            connection,
            "SELECT unit_code, count(*) FROM product WHERE state <> 2 AND unit_code IS NOT NULL GROUP BY unit_code;",
            bind: null,
            statement => (Unit: raw.sqlite3_column_text(statement, 0).utf8_to_string() ?? string.Empty,
                Count: raw.sqlite3_column_int(statement, 1)))
            .ToDictionary(row => row.Unit, row => row.Count, StringComparer.Ordinal));
}
