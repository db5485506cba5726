/*
 * Finds sellable products for promotion editing in the SQLite store. It supports paged and capped
 * searches built from optional filters, describing a given set of products, and finding one
 * product by SKU, product code or barcode. The async methods run their SQL synchronously inside
 * Read, which turns any exception into a faulted task. Query gathers SQL conditions together with
 * bind actions whose list positions match the ?N placeholders. When the name ranker returns ranks,
 * filtering and ordering happen in C# and the page is fetched by uid; otherwise word LIKE
 * conditions are added and SQL does the paging. Every result passes through Finish, which marks
 * the first conflicting promotion, adds variant labels and, when asked, stock on hand.
 */
using System.Globalization;

using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Features.Promotions;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Procurement;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>The promotion catalogue matcher: every SELLABLE product (no children), searched with the same name ranking as
/// the stock list, narrowed by the finder's OPTIONAL filters. Every filter is "no selection = all".</summary>
[EditionFeature(Feature.Promotions)]
public sealed class SqlitePromotionProductFinder : IPromotionProductFinder
{
    /// <summary>Binds per statement.</summary>
    private const int ChunkSize = 500;

    /// <summary>Non-child rows only - variants are managed under their parent - the same child test sale search uses.</summary>
    private const string Sellable = "p.state = 1 AND NOT EXISTS (SELECT 1 FROM product child WHERE child.parent_uid = p.uid)";

    /// <summary>One row's columns, selected through <see cref="CatalogRead.Many{T}"/> so the row mapping is this class's.</summary>
    private const string RowColumns = "p.uid, p.name, p.sku, coalesce(c.name, ''), coalesce(b.name, ''), p.retail_price_e4, p.min_selling_price_e4";

    /// <summary>
    /// LEFT JOINs keep products that have no category or brand, and RowColumns coalesces the
    /// missing names to empty text.
    /// </summary>
    private const string RowFrom = "FROM product p LEFT JOIN category c ON c.uid = p.category_uid LEFT JOIN brand b ON b.uid = p.brand_uid";

    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    /// <summary>
    /// Optional; its Current value, or null when absent, goes to the name ranker in Query.
    /// </summary>
    private readonly ISearchCatalogueHost? catalogue;

    /// <summary>
    /// Only writer is null-checked; currency is used by ReadRow to build both price columns.
    /// </summary>
    public SqlitePromotionProductFinder(DatastoreWriter writer, Currency currency, ISearchCatalogueHost? catalogue = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        this.catalogue = catalogue;
    }

    /// <inheritdoc/>
    public bool AnyDevices() => writer.Read(static connection => CatalogRead.Count(connection,
        "SELECT count(*) FROM (SELECT 1 FROM product WHERE state = 1 AND serial_capture_mode <> 0 LIMIT 1);", static _ => { })) > 0;

    /// <inheritdoc/>
    public Task<PromotionFinderPage> FindAsync(PromotionFinderQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Page size is clamped to 1..50 and a negative page index counts as 0. For example,
        // PageSize 100 with PageIndex 3 gives size 50 and offset 150.
        int size = Math.Clamp(query.PageSize, 1, 50);
        int offset = Math.Max(0, query.PageIndex) * size;
        return Read(connection => Query(connection, query, size, offset), cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<PromotionProductRow>> FindAllAsync(
        PromotionFinderQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Takes at most 5000 rows from offset 0; the page's total is discarded and only the rows
        // are returned.
        return (await Read(connection => Query(connection, query, 5000, 0), cancellationToken).ConfigureAwait(false)).Rows;
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<PromotionProductRow>> DescribeAsync(
        IReadOnlyCollection<Guid> productUids, PromotionWindow window, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        ArgumentNullException.ThrowIfNull(window);
        // Duplicates are removed so each uid is bound only once.
        Guid[] wanted = [.. productUids.Distinct()];
        return Read<IReadOnlyList<PromotionProductRow>>(connection =>
        {
            var rows = new List<PromotionProductRow>();
            foreach (var chunk in wanted.Chunk(ChunkSize))
            {
                // Each chunk is its own statement, so numbering restarts per chunk; a chunk of 3
                // uids gives "?1, ?2, ?3".
                string marks = string.Join(", ", Enumerable.Range(1, chunk.Length).Select(index => FormattableString.Invariant($"?{index}")));
                rows.AddRange(CatalogRead.Many(connection,
                    FormattableString.Invariant($"SELECT {RowColumns} {RowFrom} WHERE p.uid IN ({marks});"),
                    statement => { for (int i = 0; i < chunk.Length; i++) { SecurityRowStamp.BindUid(statement, i + 1, chunk[i]); } },
                    ReadRow));
            }

            // The Sellable condition is not applied here, so any listed uid that exists is
            // described, and uids with no row are dropped. withStock is false, so StockOnHand
            // stays null, and the result is sorted by name, case-insensitive in the current
            // culture.
            return [.. Finish(connection, rows, window, false).OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)];
        }, cancellationToken);
    }

    /// <inheritdoc/>
    public Task<PromotionProductRow?> FindByCodeAsync(string code, PromotionWindow window, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(window);
        // An all-whitespace code trims to empty and returns null below without querying.
        string trimmed = code.Trim();
        return Read<PromotionProductRow?>(connection =>
        {
            if (trimmed.Length == 0) { return null; }

            // An ambiguous code counts as a miss.
            var candidates = CatalogRead.Many(connection,
                FormattableString.Invariant($"""
                    SELECT {RowColumns} {RowFrom}
                    WHERE {Sellable}
                      AND (p.sku = ?1
                           OR (p.product_code <> '' AND p.product_code = ?1)
                           OR p.uid IN (SELECT pb.product_uid FROM product_barcode pb WHERE pb.value = ?1))
                    LIMIT 2;
                    """),
                statement => raw.sqlite3_bind_text(statement, 1, trimmed), ReadRow);
            // LIMIT 2 is enough to tell a single match from several: exactly one row is decorated
            // without stock, and zero or two rows give null.
            return candidates.Count == 1 ? Finish(connection, candidates, window, false)[0] : null;
        }, cancellationToken);
    }

    /// <summary>Runs the read synchronously on the finder's own writer and maps a failure onto a faulted task.</summary>
    private Task<T> Read<T>(Func<DatastoreConnection, T> read, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is checked once, before the read starts; the read itself is not
            // interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(writer.Read(read));
        }
        catch (Exception exception)
        {
            // Failures, including the cancellation exception above, come back as a faulted task
            // rather than being thrown to the caller.
            return Task.FromException<T>(exception);
        }
    }

    /// <summary>
    /// Every filter is added as another AND condition; Sellable is always the first.
    /// </summary>
    private PromotionFinderPage Query(DatastoreConnection connection, PromotionFinderQuery query, int limit, int offset)
    {
        string term = (query.Search ?? string.Empty).Trim();
        var conditions = new List<string> { Sellable };
        var binds = new List<Action<sqlite3_stmt, int>>();
        // Appends the bind action and returns "?N", where N is its 1-based position in binds. This
        // keeps placeholder numbers and BindAll's indexes in step whatever order the conditions
        // are joined in.
        string Bind(Action<sqlite3_stmt, int> bind)
        {
            binds.Add(bind);
            return FormattableString.Invariant($"?{binds.Count}");
        }

        string IdList(IReadOnlyList<Guid> uids) =>
            string.Join(", ", uids.Select(uid => Bind((statement, index) => SecurityRowStamp.BindUid(statement, index, uid))));

        // Runs each bind action with index i + 1, matching the numbers Bind handed out. The same
        // actions serve both the count and the row query.
        void BindAll(sqlite3_stmt statement)
        {
            for (int i = 0; i < binds.Count; i++)
            {
                binds[i](statement, i + 1);
            }
        }

        // Category, brand and supplier filters are added only when something is selected; an empty
        // list means all.
        if (query.Categories.Count > 0) { conditions.Add("p.category_uid IN (" + IdList(query.Categories) + ")"); }
        if (query.Brands.Count > 0) { conditions.Add("p.brand_uid IN (" + IdList(query.Brands) + ")"); }
        if (query.Suppliers.Count > 0) { conditions.Add(SupplierProductsSql.SuppliedBy("p.uid", IdList(query.Suppliers))); }
        AddDeviceConditions(query, conditions, Bind);
        AddStock(query, conditions, Bind);
        AddVariantGroups(query, conditions, Bind);
        AddHideCovered(query, conditions, Bind);

        // RANKED search mirrors the stock list's matching exactly: candidates first, the ranking applied in C#.
        var ranks = term.Length == 0 ? null : StockListComputation.NameRanks(term, catalogue?.Current);
        if (ranks is not null)
        {
            // This SQL carries no word conditions; every matching candidate is read without LIMIT,
            // then filtered and paged in memory.
            string commandSql = string.Join(" AND ", conditions);
            // A candidate stays if the ranker scored it or its SKU contains the term
            // case-insensitively. Unscored candidates sort after scored ones, and the stable
            // OrderBy keeps the SQL name order within ties. For example, ranks {A:0, C:1} plus a
            // SKU match B gives A, C, B.
            Guid[] ordered = [.. CatalogRead.Many(connection,
                    FormattableString.Invariant($"SELECT p.uid, p.sku FROM product p WHERE {commandSql} ORDER BY p.name COLLATE NOCASE, p.uid;"),
                    BindAll,
                    statement => (Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), raw.sqlite3_column_text(statement, 1).utf8_to_string()))
                .Where(candidate => ranks.ContainsKey(candidate.Item1) || candidate.Item2.Contains(term, StringComparison.OrdinalIgnoreCase))
                .OrderBy(candidate => ranks.TryGetValue(candidate.Item1, out var rank) ? rank : int.MaxValue)
                .Select(candidate => candidate.Item1)];
            // The total is the full candidate count; only the page's uids are re-read and
            // decorated by Fetch, which keeps this order.
            return new PromotionFinderPage(Fetch(connection, [.. ordered.Skip(offset).Take(limit)], query), ordered.Length);
        }

        // Reached with a non-empty term only when the ranker gave no ranks.
        if (term.Length > 0)
        {
            // Words AND: "120gb samsung" matches a row holding both words out of order.
            foreach (string word in term.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                // Backslash is escaped first so the escapes added for % and _ are not doubled. For
                // example, 50%_off becomes %50\%\_off%.
                string token = "%" + word.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal) + "%";
                // One placeholder serves both the name and SKU LIKE, so each word binds once;
                // splitting on null separators splits on whitespace.
                string mark = Bind((statement, index) => raw.sqlite3_bind_text(statement, index, token));
                conditions.Add($"(p.name LIKE {mark} ESCAPE '\\' OR p.sku LIKE {mark} ESCAPE '\\')");
            }
        }

        string commandText = string.Join(" AND ", conditions);
        // The count uses the same conditions and binds as the row query, so the total matches the
        // unpaged result.
        int total = CatalogRead.Count(connection,
            FormattableString.Invariant($"SELECT count(*) FROM product p WHERE {commandText};"), BindAll);
        var rows = CatalogRead.Many(connection,
            FormattableString.Invariant($"SELECT {RowColumns} {RowFrom}{"\n"}WHERE {commandText}{"\n"}ORDER BY p.name COLLATE NOCASE, p.uid{"\n"}LIMIT {limit} OFFSET {offset};"),
            BindAll, ReadRow);
        // Stock is read here, at the query's location when one is set.
        return new PromotionFinderPage(Finish(connection, rows, query.Window, true, query.LocationUid), total);
    }

    /// <summary>Filter 1: the sellable device must sit in ANY chosen, AVAILABLE, state. An IN list, never an unbounded OR chain.</summary>
    private static void AddDeviceConditions(PromotionFinderQuery query, List<string> conditions, Func<Action<sqlite3_stmt, int>, string> mark)
    {
        IReadOnlyList<DeviceCondition> conditionsValue = PromotionConditions.Named(query.DeviceConditions);
        // No named conditions means no device filter.
        if (conditionsValue.Count == 0) { return; }
        // Condition values are enum integers written as literals, so they take no placeholders.
        string inList = string.Join(", ", conditionsValue.Select(condition => ((int)condition).ToString(CultureInfo.InvariantCulture)));
        // "Brand New" IS "no condition recorded": it adds the NULL branch.
        string unset = conditionsValue.Contains(DeviceCondition.NewSealed) ? " OR s.condition IS NULL" : string.Empty;
        // The location placeholder is created only when a location is set, so no unused bind is
        // added.
        string locationClause = query.LocationUid is { } location ? " AND s.location_uid = " + mark((statement, index) => SecurityRowStamp.BindUid(statement, index, location)) : string.Empty;
        // Only serials with state 1 count, and at least one must match.
        conditions.Add($"EXISTS (SELECT 1 FROM serial s WHERE s.product_uid = p.uid AND s.state = 1 AND (s.condition IN ({inList}){unset}){locationClause})");
    }

    /// <summary>Filters 3/4: in or out of stock, at the chosen location or company wide; a chosen location with no stock
    /// filter narrows to what that location holds.</summary>
    private static void AddStock(PromotionFinderQuery query, List<string> conditions, Func<Action<sqlite3_stmt, int>, string> mark)
    {
        // Any together with a location becomes InStock. For example, choosing a store with no
        // stock filter keeps only products with a positive position there.
        PromotionStockFilter stock = query.Stock == PromotionStockFilter.Any && query.LocationUid.HasValue ? PromotionStockFilter.InStock : query.Stock;
        if (stock == PromotionStockFilter.Any) { return; }
        string locationClause = query.LocationUid is { } location ? " AND sp.location_uid = " + mark((statement, index) => SecurityRowStamp.BindUid(statement, index, location)) : string.Empty;
        const string PositionSql = "SELECT 1 FROM stock_position sp WHERE sp.product_uid = p.uid AND sp.total_qty_e6 > 0";
        // A positive total_qty_e6 means held. Any filter other than InStock uses NOT EXISTS,
        // keeping products with no positive position at the location, or anywhere when none is
        // set.
        conditions.Add(stock == PromotionStockFilter.InStock ? "EXISTS (" + PositionSql + locationClause + ")" : "NOT EXISTS (" + PositionSql + locationClause + ")");
    }

    /// <summary>Groups AND with each other; within a group a row passes when any picked value is among its own.</summary>
    private static void AddVariantGroups(PromotionFinderQuery query, List<string> conditions, Func<Action<sqlite3_stmt, int>, string> mark)
    {
        // A null VariantGroups counts as no groups.
        foreach (IReadOnlyList<Guid> group in query.VariantGroups ?? [])
        {
            // Empty groups are skipped so they do not exclude every row.
            if (group.Count == 0) { continue; }
            // Each value gets its own placeholder; one EXISTS per group gives OR within the group
            // and AND across groups.
            string probes = string.Join(", ", group.Select(value => mark((statement, index) => SecurityRowStamp.BindUid(statement, index, value))));
            conditions.Add("EXISTS (SELECT 1 FROM variant_attribute_value vx WHERE vx.product_uid = p.uid AND vx.value_uid IN (" + probes + "))");
        }
    }

    /// <summary>Excludes a row already covered by a running or stopped promotion whose days and device conditions overlap
    /// the window; a stopped promotion covers up to the day before it stopped.</summary>
    private static void AddHideCovered(PromotionFinderQuery query, List<string> conditions, Func<Action<sqlite3_stmt, int>, string> mark)
    {
        PromotionWindow window = query.Window;
        // With the filter off or the window inverted (end before start), no row is hidden.
        if (!query.HideCovered || window.EndsOn < window.StartsOn)
        {
            return;
        }

        // The exclude placeholder appears twice below; when ExcludePromotionUid is null, every
        // promotion counts, otherwise that promotion is ignored.
        string exclude = mark((statement, index) => CatalogRead.BindNullableUid(statement, index, window.ExcludePromotionUid));
        var start = mark((statement, index) => raw.sqlite3_bind_int(statement, index, window.StartsOn.DayNumber));
        var end = mark((statement, index) => raw.sqlite3_bind_int(statement, index, window.EndsOn.DayNumber));
        var devices = mark((statement, index) => raw.sqlite3_bind_int(statement, index, window.DeviceConditions));
        conditions.Add($"NOT EXISTS (SELECT 1 FROM promotion_product pp JOIN promotion pr ON pr.uid = pp.promotion_uid\n"
            + $"            WHERE pp.product_uid = p.uid AND pp.is_removed = 0 AND pr.is_archived = 0 AND pr.state IN (2, 3)\n"
            + $"              AND ({exclude} IS NULL OR pr.uid <> {exclude})\n"
            + $"              AND pr.starts_day <= {end} AND (CASE WHEN pr.state = 3 THEN min(pr.ends_day, pr.stopped_day - 1) ELSE pr.ends_day END) >= {start}\n"
            + $"              AND {PromotionOverlap.ConditionsOverlap("pr", devices)})");
    }

    /// <summary>Decorates the rows: the blocking promotion, the variant label and OPTIONALLY the stock figure, at the
    /// location when one is given, company wide otherwise.</summary>
    private static List<PromotionProductRow> Finish(
        DatastoreConnection connection, IReadOnlyList<PromotionProductRow> rows, PromotionWindow window, bool withStock,
        Guid? location = null)
    {
        // Conflicts are marked first, on a copy of the rows.
        List<PromotionProductRow> conflicted = WithConflicts(connection, rows, window);
        // No rows means no variant or stock queries are run.
        if (conflicted.Count == 0)
        {
            return conflicted;
        }

        Guid[] uids = [.. conflicted.Select(row => row.ProductUid)];
        Dictionary<Guid, string> variants = ReadVariants(connection, uids);
        // StockOnHand becomes 0 when no stock row exists, and stays null when stock is not
        // requested.
        Dictionary<Guid, decimal> stock = withStock ? ReadStock(connection, uids, location) : new Dictionary<Guid, decimal>();
        return [.. conflicted.Select(row => row with
        {
            Variant = variants.TryGetValue(row.ProductUid, out var variant) ? variant : string.Empty,
            StockOnHand = withStock ? (stock.TryGetValue(row.ProductUid, out var onHand) ? onHand : 0m) : null,
        })];
    }

    /// <summary>The variant label of each child product among <paramref name="uids"/>, its attribute values in display order.</summary>
    private static Dictionary<Guid, string> ReadVariants(DatastoreConnection connection, Guid[] uids)
    {
        var variants = new Dictionary<Guid, string>();
        foreach (var chunk in uids.Chunk(ChunkSize))
        {
            // Placeholders restart at ?1 for each chunk.
            string marks = string.Join(", ", Enumerable.Range(1, chunk.Length).Select(index => FormattableString.Invariant($"?{index}")));
            // Only rows with a parent_uid get a label, so parents and standalone products get an
            // empty Variant in Finish. Values are joined with " · " from a subquery ordered by
            // attribute display order, then attribute uid, and coalesce turns no values into empty
            // text.
            var found = CatalogRead.Many(connection,
                FormattableString.Invariant($"""
                    SELECT p.uid,
                           coalesce((SELECT group_concat(vname, ' · ') FROM
                                      (SELECT v.name AS vname FROM variant_attribute_value x
                                         JOIN product_attribute a ON a.uid = x.attribute_uid
                                         JOIN product_attribute_value v ON v.uid = x.value_uid
                                        WHERE x.product_uid = p.uid
                                        ORDER BY a.display_order, x.attribute_uid)), '')
                    FROM product p
                    WHERE p.parent_uid IS NOT NULL AND p.uid IN ({marks});
                    """),
                statement => { for (int i = 0; i < chunk.Length; i++) { SecurityRowStamp.BindUid(statement, i + 1, chunk[i]); } },
                statement => (Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), raw.sqlite3_column_text(statement, 1).utf8_to_string()));
            foreach (var (uid, name) in found)
            {
                variants[uid] = name;
            }
        }

        return variants;
    }

    /// <summary>The stock on hand of each of <paramref name="uids"/>, at <paramref name="location"/> when given.</summary>
    private static Dictionary<Guid, decimal> ReadStock(DatastoreConnection connection, Guid[] uids, Guid? location)
    {
        var stock = new Dictionary<Guid, decimal>();
        foreach (var chunk in uids.Chunk(ChunkSize))
        {
            string marks = string.Join(", ", Enumerable.Range(1, chunk.Length).Select(index => FormattableString.Invariant($"?{index}")));
            // The location, when given, binds after the chunk's uids, at position chunk.Length +
            // 1.
            string locationClause = location.HasValue ? FormattableString.Invariant($" AND sp.location_uid = ?{chunk.Length + 1}") : string.Empty;
            var found = CatalogRead.Many(connection,
                FormattableString.Invariant($"SELECT sp.product_uid, sum(sp.total_qty_e6)\nFROM stock_position sp\nWHERE sp.product_uid IN ({marks}){locationClause}\nGROUP BY sp.product_uid;"),
                statement =>
                {
                    for (int i = 0; i < chunk.Length; i++) { SecurityRowStamp.BindUid(statement, i + 1, chunk[i]); }
                    if (location is { } at) { SecurityRowStamp.BindUid(statement, chunk.Length + 1, at); }
                },
                statement => (Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), raw.sqlite3_column_int64(statement, 1)));
            foreach (var (uid, quantity) in found)
            {
                // Quantities are stored in millionths; for example, a sum of 2500000 becomes 2.5.
                stock[uid] = quantity / 1_000_000m;
            }
        }

        return stock;
    }

    /// <summary>Reads the rows of <paramref name="uids"/> and decorates them, keeping the given order.</summary>
    private List<PromotionProductRow> Fetch(DatastoreConnection connection, IReadOnlyList<Guid> uids, PromotionFinderQuery query)
    {
        // Rows are keyed by uid so the order of uids can be restored after the unordered IN query.
        var fetched = new Dictionary<Guid, PromotionProductRow>();
        foreach (var chunk in uids.Chunk(ChunkSize))
        {
            string marks = string.Join(", ", Enumerable.Range(1, chunk.Length).Select(index => FormattableString.Invariant($"?{index}")));
            var found = CatalogRead.Many(connection,
                FormattableString.Invariant($"SELECT {RowColumns} {RowFrom} WHERE p.uid IN ({marks});"),
                statement => { for (int i = 0; i < chunk.Length; i++) { SecurityRowStamp.BindUid(statement, i + 1, chunk[i]); } },
                ReadRow);
            foreach (PromotionProductRow row in found)
            {
                fetched[row.ProductUid] = row;
            }
        }

        // Uids with no row are dropped; the rest keep the order given, which is the ranked order.
        return Finish(connection, [.. uids.Where(fetched.ContainsKey).Select(uid => fetched[uid])], query.Window, true, query.LocationUid);
    }

    /// <summary>Marks each row with the first promotion that conflicts with it; untouched without an effective window.</summary>
    private static List<PromotionProductRow> WithConflicts(DatastoreConnection connection, IReadOnlyList<PromotionProductRow> rows, PromotionWindow window)
    {
        // Empty input or an inverted window returns an unmarked copy.
        if (rows.Count == 0 || window.EndsOn < window.StartsOn)
        {
            return [.. rows];
        }

        var first = new Dictionary<Guid, PromotionConflict>();
        // TryAdd keeps the first conflict reported for each product and ignores later ones.
        foreach (PromotionSaveConflict blocked in PromotionOverlap.Find(connection, [.. rows.Select(row => row.ProductUid)], window))
        {
            first.TryAdd(blocked.ProductUid, blocked.Other);
        }

        return [.. rows.Select(row => first.TryGetValue(row.ProductUid, out var blocker) ? row with { Conflict = blocker } : row)];
    }

    /// <summary>
    /// Columns are read in RowColumns order; the prices go through NullableMoney with the finder's
    /// currency. Variant, stock and conflict are set later by Finish and WithConflicts through
    /// with-copies.
    /// </summary>
    private PromotionProductRow ReadRow(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
        raw.sqlite3_column_text(statement, 1).utf8_to_string(),
        raw.sqlite3_column_text(statement, 2).utf8_to_string(),
        raw.sqlite3_column_text(statement, 3).utf8_to_string(),
        raw.sqlite3_column_text(statement, 4).utf8_to_string(),
        CatalogRead.NullableMoney(statement, 5, currency),
        CatalogRead.NullableMoney(statement, 6, currency),
        null,
        "",
        null);
}
