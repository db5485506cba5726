/*
 * Answers product lookups for stock counts with parameterised SQLite reads run through the
 * datastore writer. The single-product calls return a name or a category and fall back to empty
 * values when nothing is found. The location calls list active products that have a stock position
 * there, optionally only those with a positive total. InScope and Match build the product sets for
 * a count: InScope picks the location list, the whole-catalogue query or a statement for its kind,
 * while Match joins conditions with AND and numbers its placeholders as it goes, so bind order
 * matches them. Every uid is bound as a variable and read back from a blob column.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// Reads a product's display name and category by uid, and the products a stock count's scope or
/// filter covers.
/// </summary>
public sealed class SqliteProductNameQuery : IProductNameQuery, IProductFilterQuery
{
    private readonly DatastoreWriter writer;

    public SqliteProductNameQuery(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>
    /// When the read yields null, as for a uid with no product row, the caller gets an empty
    /// string.
    /// </summary>
    public string NameOf(Guid productUid)
        => writer.Read(connection => CatalogRead.One(connection,
               "SELECT name FROM product WHERE uid = ?1;",
               statement => SecurityRowStamp.BindUid(statement, 1, productUid),
               statement => SQLitePCL.raw.sqlite3_column_text(statement, 0).utf8_to_string())) ?? string.Empty;

    /// <summary>
    /// The LEFT JOIN keeps a product with no category, giving a null uid and, through coalesce, an
    /// empty name. An unknown product gives no row and the same (null, "") pair, so callers cannot
    /// tell the two cases apart.
    /// </summary>
    public (Guid? CategoryUid, string CategoryName) CategoryOf(Guid productUid)
    {
        var rows = writer.Read(connection => CatalogRead.Many(connection,
            """
            SELECT product.category_uid, coalesce(category.name, '')
            FROM product
            LEFT JOIN category ON category.uid = product.category_uid
            WHERE product.uid = ?1;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, productUid),
            statement => new CategoryRow(
                SQLitePCL.raw.sqlite3_column_type(statement, 0) == SQLitePCL.raw.SQLITE_NULL
                    ? null
                    : Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string())));

        return rows.Count == 0 ? (null, string.Empty) : (rows[0].Uid, rows[0].Name);
    }

    /// <summary>
    /// Lists every active product with a stock position at the location, whatever its quantity.
    /// Products are ordered by name without regard to case, with the uid breaking ties so the order
    /// is stable.
    /// </summary>
    public IReadOnlyList<Guid> StockedAt(Guid locationUid)
        => writer.Read(connection => CatalogRead.Many(connection,
            """
            SELECT stock_position.product_uid
            FROM stock_position
            JOIN product ON product.uid = stock_position.product_uid
            WHERE stock_position.location_uid = ?1
              AND product.state = 1
            ORDER BY product.name COLLATE NOCASE, stock_position.product_uid;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, locationUid),
            statement => Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0))));

    /// <summary>
    /// Gives the same list as StockedAt, narrowed to positions whose total quantity is above zero.
    /// </summary>
    public IReadOnlyList<Guid> InStockAt(Guid locationUid)
        => writer.Read(connection => CatalogRead.Many(connection,
            """
            SELECT stock_position.product_uid
            FROM stock_position
            JOIN product ON product.uid = stock_position.product_uid
            WHERE stock_position.location_uid = ?1
              AND product.state = 1
              AND stock_position.total_qty_e6 > 0
            ORDER BY product.name COLLATE NOCASE, stock_position.product_uid;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, locationUid),
            statement => Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0))));

    /// <summary>
    /// Picks the products a count scope covers. Location takes the stocked list; Full
    /// ignores the location; the rest narrow the stocked products by their subjects.
    /// </summary>
    public IReadOnlyList<Guid> InScope(CountScope scope, Guid locationUid)
    {
        if (scope.Kind is CountScopeKind.Location)
        {
            return StockedAt(locationUid);
        }

        if (scope.Kind == CountScopeKind.Full)
        {
            // No location is bound here. Unlike the stocked list, this needs no stock position,
            // only a sellable product with no children.
            return writer.Read(connection => CatalogRead.Many(connection, AllProductsSql, null,
                row => Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(row, 0))));
        }

        var subjects = scope.Subjects;
        // With no subjects, a narrowing scope matches nothing, so the read is skipped.
        if (subjects.Count == 0)
        {
            return [];
        }

        // ?1 is kept for the location, so subjects take ?2 onward; three subjects give "?2, ?3,
        // ?4".
        var placeholders = string.Join(", ", Enumerable.Range(2, subjects.Count).Select(index => "?" + index));
        // GROUP BY keeps each product once, however many rows the joins produce for it.
        var sql = scope.Kind switch
        {
            CountScopeKind.Category => $"""
                SELECT stock_position.product_uid
                FROM stock_position
                JOIN product ON product.uid = stock_position.product_uid
                WHERE stock_position.location_uid = ?1
                  AND product.state = 1
                  AND product.category_uid IN ({placeholders})
                GROUP BY stock_position.product_uid
                ORDER BY product.name COLLATE NOCASE, stock_position.product_uid;
                """,
            CountScopeKind.Brand => $"""
                SELECT stock_position.product_uid
                FROM stock_position
                JOIN product ON product.uid = stock_position.product_uid
                WHERE stock_position.location_uid = ?1
                  AND product.state = 1
                  AND product.brand_uid IN ({placeholders})
                GROUP BY stock_position.product_uid
                ORDER BY product.name COLLATE NOCASE, stock_position.product_uid;
                """,
            CountScopeKind.Supplier => $"""
                SELECT stock_position.product_uid
                FROM stock_position
                JOIN product ON product.uid = stock_position.product_uid
                WHERE stock_position.location_uid = ?1
                  AND product.state = 1
                  AND {SupplierProductsSql.SuppliedBy("stock_position.product_uid", placeholders)}
                GROUP BY stock_position.product_uid
                ORDER BY product.name COLLATE NOCASE, stock_position.product_uid;
                """,
            _ => string.Empty,
        };

        // A kind with no statement here returns an empty list rather than running empty SQL.
        if (sql.Length == 0)
        {
            return [];
        }

        return writer.Read(connection => CatalogRead.Many(connection, sql,
            statement =>
            {
                // Binding order mirrors the placeholders: the location at 1 and subject i at i +
                // 2.
                SecurityRowStamp.BindUid(statement, 1, locationUid);
                for (var index = 0; index < subjects.Count; index++)
                {
                    SecurityRowStamp.BindUid(statement, index + 2, subjects[index]);
                }
            },
            row => Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(row, 0))));
    }

    public IReadOnlySet<Guid> Match(CountFilter filter, Guid locationUid)
    {
        // The sellable products with no children, narrowed to the checked categories, brands and
        // suppliers. An empty filter is the whole catalogue.
        ArgumentNullException.ThrowIfNull(filter);

        // Base conditions that every match must meet; filter conditions are appended after them
        // and all are joined with AND.
        List<string> conditions = ["product.state = 1", "product.type = 1", "NOT EXISTS (SELECT 1 FROM product child WHERE child.parent_uid = product.uid)"];
        // Holds bind values in placeholder order with the location first, so the first filter
        // placeholder is ?2.
        List<Guid> bound = [locationUid];

        // Numbers placeholders from the current bound count plus one, then appends the uids, so
        // each call continues the sequence. Two categories take ?2 and ?3, and one brand after
        // them takes ?4. The values are bound in the order the conditions are added.
        string Parameters(IReadOnlyList<Guid> uids)
        {
            var placeholders = string.Join(", ", Enumerable.Range(bound.Count + 1, uids.Count).Select(index => "?" + index));
            bound.AddRange(uids);
            return placeholders;
        }

        // Subjects bind from ?2 on, one variable per subject — no value is spliced into the SQL.
        if (filter.Categories.Count > 0)
        {
            conditions.Add($"product.category_uid IN ({Parameters(filter.Categories)})");
        }

        if (filter.Brands.Count > 0)
        {
            conditions.Add($"product.brand_uid IN ({Parameters(filter.Brands)})");
        }

        if (filter.Suppliers.Count > 0)
        {
            conditions.Add(SupplierProductsSql.SuppliedBy("product.uid", Parameters(filter.Suppliers)));
        }

        // There is no ORDER BY because the result goes into a set.
        var sql = $"SELECT product.uid FROM product WHERE {string.Join(" AND ", conditions)};";
        return writer.Read(connection => CatalogRead.Many(connection, sql,
            statement =>
            {
                // Binds every value at its 1-based position in bound, the same numbering that
                // Parameters handed out.
                for (var index = 0; index < bound.Count; index++)
                {
                    SecurityRowStamp.BindUid(statement, index + 1, bound[index]);
                }
            },
            row => Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(row, 0)))).ToHashSet();
    }

    /// <summary>Selects every sellable product with no children, ordered by name.</summary>
    private const string AllProductsSql = """
        SELECT product.uid
        FROM product
        WHERE product.state = 1
          AND product.type = 1
          AND NOT EXISTS (SELECT 1 FROM product child WHERE child.parent_uid = product.uid)
        ORDER BY product.name COLLATE NOCASE, product.uid;
        """;

    /// <summary>
    /// Uid is nullable because the LEFT JOIN can return a product with no category.
    /// </summary>
    private sealed record CategoryRow(Guid? Uid, string Name);
}
