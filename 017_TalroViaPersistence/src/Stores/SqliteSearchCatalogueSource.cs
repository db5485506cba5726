/*
 * Loads the raw rows that the search catalogue and the find panel are built from. Each method runs
 * one SELECT inside the writer's read path and finalizes its statement in a finally block. Name
 * terms are copied as stored, minus marker rows. Pack terms are put together here: each product's
 * base-unit words and the words from every qualifying pack merge into one set per product, and all
 * are emitted at Aka weight. Product rows turn stored prices from integer ten-thousandths into
 * decimals, and popularity counts sale lines per product over a window of business days that ends
 * at the injected business day.
 */
using TalroVia.Application.Catalog.Search;
using TalroVia.Core.Identity;
using TalroVia.Core.Search;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// SQLite reads that assemble the search catalogue and the rows the find panel filters.
/// </summary>
public sealed class SqliteSearchCatalogueSource : ISearchCatalogueSource, IFindFilterRowSource
{
    private readonly DatastoreWriter writer;

    /// <summary>
    /// Product-name terms at the weights the search reads.
    /// </summary>
    private static readonly string NameTermsSql =
        "SELECT entity_id, term, weight\n" +
        "FROM search_term\nWHERE kind = 1\n" +
        "  AND weight IN (5, 6, 2, 1);";

    /// <summary>
    /// Rows come back in the order SQLite yields them, and only the marker check filters beyond the
    /// SQL.
    /// </summary>
    public IReadOnlyList<SearchTermRow> ReadNameTerms()
    {
        return writer.Read(connection =>
        {
            var rows = new List<SearchTermRow>();
            var statement = SqliteCall.PrepareForRead(connection.Handle, NameTermsSql);
            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    // Columns follow NameTermsSql: 0 is entity_id, 1 is term and 2 is weight,
                    // which is cast straight to SearchTermWeight.
                    var word = raw.sqlite3_column_text(statement, 1).utf8_to_string();

                    // A term led by U+0001 is a marker row, not a word anyone types.
                    if (word.Length > 0 && word[0] == '\u0001')
                    {
                        continue;
                    }

                    rows.Add(new SearchTermRow(
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                        word,
                        (SearchTermWeight)raw.sqlite3_column_int(statement, 2)));
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            return rows;
        });
    }

    public IReadOnlyList<SearchTermRow> ReadPackTerms()
    {
        return writer.Read(connection =>
        {
            // Keyed by product. Each set gathers that product's words across all its pack rows, so
            // a word repeated across packs is emitted only once.
            var entity = new Dictionary<Guid, HashSet<string>>();

            var statement = SqliteCall.PrepareForRead(connection.Handle, PackTermsSql);
            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    var product = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0));

                    // Base-unit words are added only on a product's first pack row, since columns
                    // 6 to 9 repeat on every row for the same product.
                    if (!entity.TryGetValue(product, out var terms))
                    {
                        terms = new HashSet<string>(StringComparer.Ordinal);

                        // The product's base unit is sold too, so its words belong with every pack.
                        terms.UnionWith(PackSearchWords.ForUnit(
                            Text(statement, 6),
                            Text(statement, 7),
                            Text(statement, 8),
                            Text(statement, 9)));

                        entity[product] = terms;
                    }

                    // Each pack's own unit names go through ForUnit, then through ForLevel with
                    // the pack factor from column 5.
                    terms.UnionWith(PackSearchWords.ForLevel(
                        PackSearchWords.ForUnit(
                            Text(statement, 1), Text(statement, 2),
                            Text(statement, 3), Text(statement, 4)),
                        raw.sqlite3_column_int64(statement, 5)));
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            // A product with no pack that passes the WHERE clause yields no rows at all.
            var rows = new List<SearchTermRow>();
            foreach (var (product, terms) in entity)
            {
                foreach (var term in terms)
                {
                    // Every pack term gets Aka weight, whatever unit level it came from.
                    rows.Add(new SearchTermRow(product, term, SearchTermWeight.Aka));
                }
            }

            return (IReadOnlyList<SearchTermRow>)rows;
        });
    }

    /// <summary>
    /// A NULL column, such as a name left empty when a LEFT JOIN finds no unit, becomes an empty
    /// string.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int column)
    {
        return raw.sqlite3_column_text(statement, column).utf8_to_string() ?? string.Empty;
    }

    /// <summary>
    /// Covers every product whatever its state; the flag is true only where the state column holds
    /// 2.
    /// </summary>
    public IReadOnlyList<ProductSearchState> ReadProductStates()
    {
        return writer.Read(connection =>
        {
            var rows = new List<ProductSearchState>();
            var statement = SqliteCall.PrepareForRead(connection.Handle, ProductStatesSql);
            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    rows.Add(new ProductSearchState(
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                        raw.sqlite3_column_int(statement, 1) == 2));
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            return rows;
        });
    }

    // ----- Find panel -----

    private const int MaximumPopularityDays = 366 * 10;

    /// <summary>
    /// Supplies the current business day for the window in ReadPopularity.
    /// </summary>
    private readonly Func<DateOnly> businessDayNow;

    /// <summary>
    /// Only products whose state is 1 reach the find panel.
    /// </summary>
    private static readonly string FindProductsSql =
        "SELECT uid, parent_uid, category_uid, brand_uid, retail_price_e4, name FROM product WHERE state = 1;";

    /// <summary>
    /// Has no WHERE clause, unlike the find query.
    /// </summary>
    private const string ProductStatesSql = "SELECT uid, state FROM product;";

    public SqliteSearchCatalogueSource(DatastoreWriter writer, Func<DateOnly> businessDayNow)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(businessDayNow);

        this.writer = writer;
        this.businessDayNow = businessDayNow;
    }

    /// <summary>Each variant's attribute and value.</summary>
    private const string FindOptionsSql =
        "SELECT product_uid, attribute_uid, value_uid FROM variant_attribute_value;";

    /// <inheritdoc />
    public IReadOnlyList<FindProductRow> ReadProducts()
    {
        return writer.Read(connection =>
        {
            var rows = new List<FindProductRow>();
            var statement = SqliteCall.PrepareForRead(connection.Handle, FindProductsSql);
            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    // retail_price_e4 holds ten-thousandths, so 123450 reads as 12.345m. A NULL
                    // price stays null rather than becoming zero.
                    rows.Add(new FindProductRow(
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                        NullableUid(statement, 1),
                        NullableUid(statement, 2),
                        NullableUid(statement, 3),
                        raw.sqlite3_column_type(statement, 4) == raw.SQLITE_NULL
                            ? null
                            : raw.sqlite3_column_int64(statement, 4) / 10_000m,
                        Text(statement, 5)));
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            return (IReadOnlyList<FindProductRow>)rows;
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<FindOptionRow> ReadOptions()
    {
        // Each variant_attribute_value row gives three uids, decoded without a NULL check.
        return writer.Read(connection =>
        {
            var rows = new List<FindOptionRow>();
            var statement = SqliteCall.PrepareForRead(connection.Handle, FindOptionsSql);
            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    rows.Add(new FindOptionRow(
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2))));
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            return (IReadOnlyList<FindOptionRow>)rows;
        });
    }

    /// <summary>
    /// Checks for NULL before decoding, so a missing parent, category or brand reads as null
    /// instead of going through FromBytes.
    /// </summary>
    private static Guid? NullableUid(sqlite3_stmt statement, int column)
    {
        return raw.sqlite3_column_type(statement, column) == raw.SQLITE_NULL
            ? null
            : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, column));
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, int> ReadPopularity(int days)
    {
        // A window of zero or fewer days returns an empty map without touching the datastore.
        if (days <= 0)
        {
            return new Dictionary<Guid, int>();
        }

        // Counted from the business day, in whole days, because that is the unit it is set in
        // and a sale is filed under one. A boundary kept in the machine's own clock would put
        // a trading after midnight in the wrong window.
        var first = businessDayNow().AddDays(1 - Math.Min(days, MaximumPopularityDays));

        // With days = 7 and today's business day D, first is D minus 6, so the window holds seven
        // days including today. Any request above 3,660 days is capped at 3,660.
        return writer.Read(connection =>
        {
            var counted = new Dictionary<Guid, int>();
            var statement = SqliteCall.PrepareForRead(connection.Handle, PopularitySql);
            try
            {
                // DayNumber is an integer day count compared with business_day by >=, so sales on
                // the first day of the window are included.
                raw.sqlite3_bind_int(statement, 1, first.DayNumber);
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    // A line sold off the list stores no product uid; it reads as Guid.Empty.
                    var stored = raw.sqlite3_column_blob(statement, 0);
                    var product = stored.Length == 0 ? Guid.Empty : Uuid7Storage.FromBytes(stored);
                    if (product == Guid.Empty)
                    {
                        continue;
                    }

                    // GROUP BY yields one row per product uid, so this assignment never overwrites
                    // an earlier count. Lines are counted rather than quantities, so a sale with
                    // two lines of the same product adds 2.
                    counted[product] = raw.sqlite3_column_int(statement, 1);
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            return (IReadOnlyDictionary<Guid, int>)counted;
        });
    }

    /// <summary>Lines of sales with status 0 since the given business day, counted per product.</summary>
    private const string PopularitySql =
        "SELECT l.product_uid, count(*)\n" +
        "FROM sale s\n" +
        "JOIN sale_line l ON l.sale_uid = s.uid\n" +
        "WHERE s.business_day >= ?1 AND s.status = 0\n" +
        "GROUP BY l.product_uid;";

    /// <summary>
    /// Every sold, priced pack that is not archived, with its unit's names and factor, and the
    /// names of the product's base unit alongside.
    /// </summary>
    private const string PackTermsSql =
        "SELECT p.product_uid, p.unit_code, u.name, u.name_urdu, u.abbreviation, p.factor,\n" +
        "       pr.unit_code, o.name, o.name_urdu, o.abbreviation\n" +
        "FROM product_pack p\n" +
        "JOIN product pr ON pr.uid = p.product_uid\n" +
        "LEFT JOIN unit u ON u.code = p.unit_code\n" +
        "LEFT JOIN unit o ON o.code = pr.unit_code\n" +
        "WHERE p.is_archived = 0 AND p.is_sold = 1 AND p.sell_price_e4 IS NOT NULL;";
}
