using TalroVia.Application.Reporting;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Reporting;

/// <summary>
/// The stock reports' one journey into the file —
/// stock summary, stock flow, stock valuation, expiring stock and the stock
/// check.
///
/// Every report runs on the pooled, time-bounded background read path; none
/// joins the write lane or blocks a sale.
///
/// Every report here is a read of what the stamping rule already recorded, and
/// none re-derives anything. The two balances a report is built from are the
/// ledger — whose cost-effect is the figure the receipt stamped —
/// and the position's latest snapshots, which are kept equal to the
/// ledger's own running tally. The stock check reads the replenishment
/// policies, which no movement rewrites: its column is the stock on hand, and
/// the quantities the store sold are summed straight off the ledger.
///
/// Quantities ride the raw scaled scale, so summing them is exact;
/// a money column is left out the moment any input to it was, rather than
/// summed wrongly.
///
/// Gate-bypass: this store answers no sale's availability question and sits
/// behind no gate.
/// </summary>
[EditionFeature(Feature.InventoryReports)]
public sealed class SqliteInventoryReportSuiteStore : IInventoryReportSuiteStore
{
    // The in-transit lane's location kind; the summary flags a row held there.
    private const int InTransitLocationKind = 4;

    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly Currency currency;

    public SqliteInventoryReportSuiteStore(DatastoreWriter writer, IClock clock, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);

        this.writer = writer;
        this.clock = clock;
        this.currency = currency;
    }

    /// <summary>
    /// How many valuation rows the report folds. The store reads one past it,
    /// so the report can say it was cut short rather than fold without bound.
    /// </summary>
    private const int ValuationScanCeiling = 5_000;

    /// <summary>
    /// How many expiring batch positions the report folds. The store reads
    /// one past it, so the report can say it was cut short.
    /// </summary>
    private const int ExpiryScanCeiling = 5_000;

    /// <summary>
    /// How many trailing days a stock check's sold-over-the-period column
    /// counts, and so how many back a stock check's days of cover reach.
    /// </summary>
    private const int CoverTrailingDays = 30;

    /// <summary>
    /// How many stock-check candidates are classified. The store reads one
    /// past it, so the report can say it was cut short.
    /// </summary>
    private const int LevelScanCeiling = 5_000;

    /// <summary>
    /// A minimum of zero or less counts as not set.
    /// </summary>
    private const string MinimumIsSet = "own.minimum_e6 > 0";

    /// <summary>
    /// Zero and negative on-hand quantities both count as out of stock.
    /// </summary>
    private const string IsOutOfStock = "own.total_qty_e6 <= 0";

    /// <summary>
    /// A row with no quantity but a nonzero value still counts as holding something.
    /// </summary>
    private const string HoldsSomething = "(own.total_qty_e6 <> 0 OR own.total_value_e4 <> 0)";

    public StockSummaryReport ReadStockSummary(InventoryReportRequest request, bool includeValue)
    {
        ReportFilter filter = request.Filter;
        int limit = request.Rows;
        DateOnly asAt = request.AsAtDay;

        return writer.ReadInBackground(
            connection =>
            {
                // The page and the totals are two separate statements inside one background read,
                // each applying the same filter.
                IReadOnlyList<StockSummaryRow> rows = ReadSummaryRows(connection, filter, asAt, limit, includeValue);
                // The totals run beyond the row cap, so the screen's
                // footer counts every row the filter matches, not only the
                // rows on the page.
                (int rowCount, long summedValue, int productCount, int locationCount) =
                    ReadSummaryTotals(connection, filter, includeValue);

                return new StockSummaryReport(
                    rows,
                    rowCount,
                    includeValue ? Money.FromScaledUnits(summedValue, currency) : null,
                    includeValue,
                    false,
                    asAt,
                    clock.Effective,
                    currency)
                {
                    ProductCount = productCount,
                    LocationCount = locationCount,
                };
            });
    }

    private IReadOnlyList<StockSummaryRow> ReadSummaryRows(
        DatastoreConnection connection,
        ReportFilter filter,
        DateOnly asAt,
        int limit,
        bool includeValue)
    {
        // The summary reads the position as it stands: on hand and value held
        // per product and location, the quantity of batches there already
        // expired on the as-at day, the category pair and the replenishment
        // minimum. A row at the in-transit lane is flagged, not left out.
        string sql = """
            SELECT p.uid, p.name, l.uid, l.name, l.kind,
                   bu.code, bu.decimal_places,
                   own.total_qty_e6, own.total_value_e4,
                   coalesce((SELECT sum(bp.qty_e6)
                             FROM batch_position bp
                             JOIN batch b ON b.uid = bp.batch_uid
                             WHERE bp.location_uid = own.location_uid
                               AND b.product_uid = own.product_uid
                               AND b.expires_on IS NOT NULL
                               AND b.expires_on < ?1), 0),
                   coalesce(c.name, ''), coalesce(cp.name, ''), rp.minimum_e6
            FROM stock_position own
            JOIN product p ON p.uid = own.product_uid
            JOIN location l ON l.uid = own.location_uid
            JOIN unit u ON u.code = p.unit_code
            JOIN unit bu ON bu.code = u.base_code
            LEFT JOIN category c ON c.uid = p.category_uid
            LEFT JOIN category cp ON cp.uid = c.parent_uid
            LEFT JOIN replenishment rp
                   ON rp.product_uid = own.product_uid AND rp.location_uid = own.location_uid
            """;

        // The same holding rule appears in the totals query. If the two differ, the footer stops
        // matching the rows the page could list.
        var predicates = new List<SqlPredicate>
        {
            // Only an item with something to its name reads — on hand or
            // value held. A zero/zero snapshot has no stock to report.
            SqlPredicate.Constant(HoldsSomething),
        };
        var binds = new List<Action<sqlite3_stmt, int>>();

        // ?1 is the as-at day the expired-batch column compares against, so
        // the predicates' markers start at ?2.
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, asAt.DayNumber));

        Dimensions(predicates, binds, filter, "own");

        // The page's row cap, appended last, once the dimension list's
        // width is known.
        int limitIndex = binds.Count + 1;
        // The limit index is taken after Dimensions, because the filter adds a variable number of
        // markers ahead of it.
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, limit));

        // The 2 matches the single as-at binder added before Dimensions. The expired-batch
        // subquery's ?1 and the first filter marker would otherwise share a number.
        string text = Compose(sql, predicates, $"ORDER BY p.name, l.name, p.uid, l.uid\nLIMIT ?{limitIndex};", 2);

        IReadOnlyList<StockSummaryRow> rows = CatalogRead.Many(
            connection,
            text,
            statement => Bind(statement, binds),
            statement =>
            {
                Unit baseUnit = Unit.CreateBase(
                    sqlite3_column_text(statement, 5).utf8_to_string(),
                    sqlite3_column_int(statement, 6));

                var row = new StockSummaryRow(
                    InventoryRead.Uid(statement, 0),
                    sqlite3_column_text(statement, 1).utf8_to_string(),
                    InventoryRead.Uid(statement, 2),
                    sqlite3_column_text(statement, 3).utf8_to_string(),
                    sqlite3_column_int(statement, 4) == InTransitLocationKind,
                    Quantity.FromScaledUnits(sqlite3_column_int64(statement, 7), baseUnit),
                    Quantity.FromScaledUnits(sqlite3_column_int64(statement, 9), baseUnit),
                    includeValue ? Money.FromScaledUnits(sqlite3_column_int64(statement, 8), currency) : null)
                {
                    // The SQL already coalesces the category names to empty strings. The ?? only
                    // guards a NULL text read.
                    CategoryName = sqlite3_column_text(statement, 10).utf8_to_string() ?? string.Empty,
                    ParentCategoryName = sqlite3_column_text(statement, 11).utf8_to_string() ?? string.Empty,
                    Minimum = OptionalQuantity(statement, 12, baseUnit),
                };

                return row;
            });

        return rows;
    }

    // The grand tallies the screen's footer rests on, unbounded by the
    // display cap: the row count, the value held summed off the same
    // position column the page shows, and the distinct product and location
    // counts.
    private static (int RowCount, long SummedValue, int ProductCount, int LocationCount) ReadSummaryTotals(
        DatastoreConnection connection,
        ReportFilter filter,
        bool includeValue)
    {
        // With value off, the sum is replaced by a literal 0, so the value column is never read.
        string sql = includeValue
            ? """
            SELECT count(*), coalesce(sum(own.total_value_e4), 0),
                   count(DISTINCT own.product_uid), count(DISTINCT own.location_uid)
            FROM stock_position own
            JOIN product p ON p.uid = own.product_uid
            JOIN location l ON l.uid = own.location_uid
            """
            : """
            SELECT count(*), 0,
                   count(DISTINCT own.product_uid), count(DISTINCT own.location_uid)
            FROM stock_position own
            JOIN product p ON p.uid = own.product_uid
            JOIN location l ON l.uid = own.location_uid
            """;

        // Same holding rule as the page.
        var predicates = new List<SqlPredicate>
        {
            SqlPredicate.Constant(HoldsSomething),
        };
        var binds = new List<Action<sqlite3_stmt, int>>();

        Dimensions(predicates, binds, filter, "own");

        string text = Compose(sql, predicates, ";");

        using sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, text);

        Bind(statement, binds);

        // An aggregate query always returns one row. The zero fallback only covers a step that
        // yields none.
        return SqliteCall.Step(statement, connection.Handle)
            ? (
                sqlite3_column_int(statement, 0),
                sqlite3_column_int64(statement, 1),
                sqlite3_column_int(statement, 2),
                sqlite3_column_int(statement, 3))
            : (0, 0L, 0, 0);
    }

    public StockFlowReport ReadStockFlow(InventoryReportRequest request, bool includeValue)
    {
        ReportFilter filter = request.Filter;
        ReportRange range = request.Range;
        int limit = request.Rows;

        return writer.ReadInBackground(
            connection =>
            {
                // One row per product, location and reason, so a page of
                // groups holds at most every reason for each of them.
                int ceiling = limit * MovementReasons.All.Count;

                IReadOnlyList<MovementRow> movementRows = ReadMovementRows(
                    connection,
                    filter,
                    range,
                    ceiling + 1,
                    includeValue);
                IReadOnlyDictionary<(Guid ProductUid, Guid LocationUid), LedgerBalance> opening =
                    ReadLedgerBalances(connection, filter, range.From.AddDays(-1), includeValue);
                IReadOnlyDictionary<(Guid ProductUid, Guid LocationUid), LedgerBalance> closing =
                    ReadLedgerBalances(connection, filter, range.To, includeValue);

                // More rows than the ceiling means the last group read may be partial. It is
                // dropped inside FoldMovements, and the page then takes at most limit groups from
                // the rest.
                bool moreMovements = movementRows.Count > ceiling;
                List<StockFlowGroup> folded = FoldMovements(
                    moreMovements ? movementRows.Take(ceiling) : movementRows,
                    opening,
                    closing,
                    includeValue,
                    dropLastGroup: moreMovements);

                return new StockFlowReport(
                    [.. folded.Take(limit)],
                    CountMovedShelves(connection, filter, range),
                    includeValue,
                    range,
                    clock.Effective,
                    currency);
            });
    }

    private List<StockFlowGroup> FoldMovements(
        IEnumerable<MovementRow> rows,
        IReadOnlyDictionary<(Guid ProductUid, Guid LocationUid), LedgerBalance> opening,
        IReadOnlyDictionary<(Guid ProductUid, Guid LocationUid), LedgerBalance> closing,
        bool includeValue,
        bool dropLastGroup)
    {
        var groups = new List<StockFlowGroup>();
        Guid product = Guid.Empty;
        Guid location = Guid.Empty;
        string productName = string.Empty;
        string locationName = string.Empty;
        Unit? baseUnit = null;
        var reasons = new List<StockFlowByReason>();
        long moved = 0;
        int unknown = 0;
        bool started = false;

        void Close()
        {
            // Nothing to close before the first row.
            if (!started || baseUnit is null)
            {
                return;
            }

            // A pair with no ledger row before the range is missing from the dictionary.
            // TryGetValue then leaves the default balance, so its opening reads as zero quantity
            // and zero value.
            opening.TryGetValue((product, location), out LedgerBalance am);
            closing.TryGetValue((product, location), out LedgerBalance day);

            groups.Add(new StockFlowGroup(
                product,
                productName,
                location,
                locationName,
                Quantity.FromScaledUnits(am.ScaledQuantity, baseUnit),
                reasons,
                Quantity.FromScaledUnits(day.ScaledQuantity, baseUnit),
                Quantity.FromScaledUnits(day.ScaledQuantity - (am.ScaledQuantity + moved), baseUnit),
                unknown,
                includeValue ? MoneyOf(am.ScaledValue) : null,
                includeValue ? MoneyOf(day.ScaledValue) : null));
        }

        Money MoneyOf(long scaled) => Money.FromScaledUnits(scaled, currency);

        foreach (MovementRow row in rows)
        {
            // Rows arrive sorted by product name, location name and then the uids. So a pair's
            // reason rows are always contiguous, and a change of pair closes the previous group.
            if (!started || row.ProductUid != product || row.LocationUid != location)
            {
                Close();

                product = row.ProductUid;
                location = row.LocationUid;
                productName = row.ProductName;
                locationName = row.LocationName;
                baseUnit = row.BaseUnit;
                reasons = [];
                moved = 0;
                unknown = 0;
                started = true;
            }

            // The reason is read as a raw integer, so a code outside the enum stays a number here
            // instead of being cast into a name. It adds to the entry count but not to moved.
            if (!Enum.IsDefined(typeof(MovementReason), row.Reason))
            {
                // A newer writer's reason this binary has no name for: counted,
                // never invented.
                unknown += row.Entries;
                continue;
            }

            var reason = (MovementReason)row.Reason;

            moved += row.ScaledQuantity;
            reasons.Add(new StockFlowByReason(
                reason,
                MovementReasons.DirectionOf(reason),
                row.Entries,
                Quantity.FromScaledUnits(row.ScaledQuantity, row.BaseUnit),
                includeValue ? MoneyOf(row.ScaledValue) : null));
        }

        // This closes the final group, which no later row would trigger. With no rows at all,
        // started is false and nothing is added.
        Close();

        // Past the ceiling the last group may be missing some of its
        // movements, so it is left out rather than shown short.
        if (dropLastGroup && groups.Count > 0)
        {
            // The group removed is the last in sort order, which is the one the ceiling may have
            // cut.
            groups.RemoveAt(groups.Count - 1);
        }

        return groups;
    }

    private static IReadOnlyList<MovementRow> ReadMovementRows(
        DatastoreConnection connection,
        ReportFilter filter,
        ReportRange range,
        int ceiling,
        bool includeValue)
    {
        // One row per (product, location, reason). The cost effect is the
        // value column's figure and never derived — but read only
        // when money is shown.
        string sql =
            $"""
            SELECT p.uid, p.name, l.uid, l.name,
                   bu.code, bu.decimal_places,
                   own.reason, count(*),
                   coalesce(sum(own.qty_delta_e6), 0),
                   {(includeValue ? "coalesce(sum(own.cost_effect_e4), 0)" : "0")}
            FROM stock_ledger own
            JOIN product p ON p.uid = own.product_uid
            JOIN location l ON l.uid = own.location_uid
            JOIN unit u ON u.code = p.unit_code
            JOIN unit bu ON bu.code = u.base_code
            """;

        var predicates = new List<SqlPredicate>();
        var binds = new List<Action<sqlite3_stmt, int>>();

        LedgerDays(predicates, binds, range);
        Dimensions(predicates, binds, filter, owner: "own");

        // As with the page cap above, the ceiling's marker follows every filter marker.
        int ceilingIndex = binds.Count + 1;
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, ceiling));

        // GROUP BY yields one row per reason. ORDER BY keeps each pair's reasons adjacent and in
        // code order, which FoldMovements relies on.
        string text = Compose(sql, predicates, $"GROUP BY own.product_uid, own.location_uid, own.reason\nORDER BY p.name, l.name, p.uid, l.uid, own.reason\nLIMIT ?{ceilingIndex};");

        return CatalogRead.Many(
            connection,
            text,
            statement => Bind(statement, binds),
            statement =>
            {
                return new MovementRow(
                    InventoryRead.Uid(statement, 0),
                    sqlite3_column_text(statement, 1).utf8_to_string(),
                    InventoryRead.Uid(statement, 2),
                    sqlite3_column_text(statement, 3).utf8_to_string(),
                    Unit.CreateBase(
                        sqlite3_column_text(statement, 4).utf8_to_string(),
                        sqlite3_column_int(statement, 5)),
                    sqlite3_column_int(statement, 6),
                    sqlite3_column_int(statement, 7),
                    sqlite3_column_int64(statement, 8),
                    sqlite3_column_int64(statement, 9));
            });
    }

    private static IReadOnlyDictionary<(Guid ProductUid, Guid LocationUid), LedgerBalance> ReadLedgerBalances(
        DatastoreConnection connection,
        ReportFilter filter,
        DateOnly upTo,
        bool includeValue)
    {
        // Read off the ledger's running tally — the figures the position carries;
        // value is the running sum of cost effects, exact at the
        // scaled scale, and unread when money is not shown.
        string sql =
            $"""
            SELECT own.product_uid, own.location_uid,
                   coalesce(sum(own.qty_delta_e6), 0),
                   {(includeValue ? "coalesce(sum(own.cost_effect_e4), 0)" : "0")}
            FROM stock_ledger own
            JOIN product p ON p.uid = own.product_uid
            JOIN location l ON l.uid = own.location_uid
            """;

        // This is a single upper bound with no lower bound, so the balance is the whole ledger
        // history up to that day.
        var predicates = new List<SqlPredicate> { SqlPredicate.Bound("own.business_day <= ") };

        var binds = new List<Action<sqlite3_stmt, int>>
        {
            (statement, index) => sqlite3_bind_int(statement, index, upTo.DayNumber),
        };

        Dimensions(predicates, binds, filter, owner: "own");

        string text = Compose(sql, predicates, "GROUP BY own.product_uid, own.location_uid;");

        IReadOnlyList<(
            (Guid ProductUid, Guid LocationUid) Key,
            LedgerBalance Balance)> rows = CatalogRead.Many(
            connection,
            text,
            statement => Bind(statement, binds),
            statement => (
                (InventoryRead.Uid(statement, 0), InventoryRead.Uid(statement, 1)),
                new LedgerBalance(
                    sqlite3_column_int64(statement, 2),
                    sqlite3_column_int64(statement, 3))));

        var balances = new Dictionary<(Guid, Guid), LedgerBalance>(rows.Count);

        foreach (((Guid productUid, Guid locationUid), LedgerBalance balance) in rows)
        {
            // Each pair appears once because of the GROUP BY, so the indexer never overwrites an
            // earlier balance.
            balances[(productUid, locationUid)] = balance;
        }

        return balances;
    }

    private static int CountMovedShelves(
        DatastoreConnection connection,
        ReportFilter filter,
        ReportRange range)
    {
        var predicates = new List<SqlPredicate>();
        var binds = new List<Action<sqlite3_stmt, int>>();

        LedgerDays(predicates, binds, range);
        Dimensions(predicates, binds, filter, owner: "own");

        // Distinct product-location pairs that moved in the range.
        string text = Compose(
            """
            SELECT count(*) FROM (
              SELECT DISTINCT own.product_uid, own.location_uid
              FROM stock_ledger own
              JOIN product p ON p.uid = own.product_uid
              JOIN location l ON l.uid = own.location_uid
            """,
            predicates,
            ");");

        using sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, text);

        Bind(statement, binds);

        return SqliteCall.Step(statement, connection.Handle)
            ? sqlite3_column_int(statement, 0)
            : 0;
    }

    private static void LedgerDays(List<SqlPredicate> predicates, List<Action<sqlite3_stmt, int>> binds, ReportRange range)
    {
        // Both ends are inclusive business days, compared as day numbers.
        predicates.Add(SqlPredicate.Bound("own.business_day >= "));
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, range.From.DayNumber));

        predicates.Add(SqlPredicate.Bound("own.business_day <= "));
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, range.To.DayNumber));
    }

    public StockValuationReport ReadStockValuation(InventoryReportRequest request, bool includeCost, bool includeRetail)
    {
        ReportFilter filter = request.Filter;
        DateOnly asAt = request.AsAtDay;
        int limit = request.Rows;

        return writer.ReadInBackground(
            connection =>
            {
                // One more than the ceiling is read. Seeing that extra row is the only signal of
                // truncation, because no full count is taken.
                IReadOnlyList<ValuationRow> stored = ReadValuationRows(
                    connection,
                    filter,
                    asAt,
                    ValuationScanCeiling + 1,
                    includeCost,
                    includeRetail);

                bool truncated = stored.Count > ValuationScanCeiling;

                var rows = new List<StockValuationRow>();
                // All money accumulates in the store's single currency. Every row is converted
                // with it, so the sums never mix currencies.
                Money costValue = Money.Zero(currency);
                Money retailValue = Money.Zero(currency);
                Money pricedCost = Money.Zero(currency);
                int unpriced = 0;
                var products = new HashSet<Guid>();
                var byCategory = new Dictionary<Guid, CategoryFold>();
                var uncategorised = new CategoryFold(string.Empty, string.Empty, currency);

                foreach (ValuationRow row in stored.Take(ValuationScanCeiling))
                {
                    Quantity quantity = Quantity.FromScaledUnits(row.ScaledQuantity, row.BaseUnit);
                    Money? cost = includeCost ? Money.FromScaledUnits(row.ScaledCost, currency) : null;

                    Money? retail = null;

                    // A price of zero or less counts as unpriced, the same as no price. An
                    // unpriced holding adds nothing to the retail total and its cost stays out of
                    // pricedCost.
                    if (includeRetail && row.ScaledRetailPrice is { } price and > 0)
                    {
                        // The retail value is the unit price times the quantity in the product's own
                        // unit: the base quantity over the unit's factor. For example, a price of 2.50
                        // on 4 units gives 10.00, and 290.00 a dozen on 24 pieces gives 580.00.
                        retail = Money.FromScaledUnits(price, currency).Multiply(quantity.ToDecimal() / row.FactorToBase);
                        retailValue += retail.Value;
                    }
                    else if (includeRetail)
                    {
                        // This counts only when the retail tier is on. With retail off, no holding
                        // is counted as unpriced.
                        unpriced++;
                    }

                    if (cost is not null)
                    {
                        costValue += cost.Value;

                        // Only a priced holding's cost counts toward the
                        // margin.
                        if (retail is not null)
                        {
                            pricedCost += cost.Value;
                        }
                    }

                    products.Add(row.ProductUid);

                    // The first holding seen in a category creates its fold and stores it. Later
                    // holdings reuse that fold. A holding with no category goes to the single
                    // uncategorised fold.
                    CategoryFold destination = row.CategoryUid is { } uid
                        ? byCategory.TryGetValue(uid, out CategoryFold fold)
                            ? fold
                            : byCategory[uid] = new(row.CategoryName, row.ParentCategoryName, currency)
                        : uncategorised;

                    // Products is a set, so a product held at several locations counts once per
                    // category.
                    destination.Products.Add(row.ProductUid);
                    destination.Cost += cost ?? Money.Zero(currency);
                    destination.Retail += retail ?? Money.Zero(currency);

                    if (cost is not null && retail is not null)
                    {
                        destination.PricedCost += cost.Value;
                    }

                    rows.Add(new StockValuationRow(
                        row.ProductUid,
                        row.ProductName,
                        row.LocationUid,
                        row.LocationName,
                        quantity,
                        cost,
                        retail,
                        Margin(retail, cost)));
                }

                // Greatest value first, names settling the ties: the number
                // the screen sorts the take by is the one the take prints.
                rows = [.. rows
                    .OrderByDescending(row => row.RetailValue?.ScaledUnits ?? 0)
                    .ThenBy(row => row.ProductName, StringComparer.Ordinal)
                    .ThenBy(row => row.LocationName, StringComparer.Ordinal)
                    .ThenBy(row => row.ProductUid)
                    .ThenBy(row => row.LocationUid)];

                var report = new StockValuationReport(
                    [.. rows.Take(limit)],
                    rows.Count,
                    includeCost ? costValue : null,
                    includeRetail ? retailValue : null,
                    unpriced,
                    Margin(includeRetail ? retailValue : null, includeCost ? pricedCost : null),
                    includeCost,
                    truncated,
                    asAt,
                    false,
                    true,
                    clock.Effective,
                    currency)
                {
                    Categories = FoldCategories(byCategory, uncategorised, includeCost, includeRetail),
                    ProductCount = products.Count,
                    TotalProfit = includeCost && includeRetail ? retailValue - pricedCost : null,
                };

                return report;
            });
    }

    // One line per category, the uncategorised fold joining only when it
    // holds something; greatest cost first, then retail, names settling the
    // ties.
    private static IReadOnlyList<StockValueCategory> FoldCategories(
        IReadOnlyDictionary<Guid, CategoryFold> byCategory,
        CategoryFold uncategorised,
        bool includeCost,
        bool includeRetail)
    {
        StockValueCategory Category(Guid? uid, CategoryFold fold) => new(
            uid,
            fold.Name,
            fold.ParentName,
            fold.Products.Count,
            includeCost ? fold.Cost : null,
            includeRetail ? fold.Retail : null,
            includeCost && includeRetail ? fold.Retail - fold.PricedCost : null,
            Margin(includeRetail ? fold.Retail : null, includeCost ? fold.PricedCost : null));

        var line = new List<StockValueCategory>();

        foreach ((Guid uid, CategoryFold fold) in byCategory)
        {
            line.Add(Category(uid, fold));
        }

        if (uncategorised.Products.Count > 0)
        {
            line.Add(Category(null, uncategorised));
        }

        // Category order is greatest cost first, then greatest retail. With a tier off, its key is
        // 0 for every line.
        return [.. line
            .OrderByDescending(category => category.CostValue?.ScaledUnits ?? 0)
            .ThenByDescending(category => category.RetailValue?.ScaledUnits ?? 0)
            .ThenBy(category => category.Name, StringComparer.Ordinal)
            .ThenBy(category => category.CategoryUid)];
    }

    // The margin between two tiers' numbers — a display of the figures, never
    // a stored one. Null when retail or cost is unknown, so the screen prints
    // a dash rather than inventing a rate.
    private static decimal? Margin(Money? retail, Money? cost)
    {
        // The margin is a percentage of retail, rounded to 2 places away from zero. For example,
        // retail 10.00 and cost 7.50 give 25.00, while cost 12.00 gives −20.00. A zero retail
        // yields null rather than a division by zero.
        if (retail is { } price && cost is { } unit && price.ScaledUnits != 0)
        {
            return decimal.Round(
                (decimal)(price.ScaledUnits - unit.ScaledUnits) * 100 / price.ScaledUnits,
                2,
                MidpointRounding.AwayFromZero);
        }

        return null;
    }

    private static IReadOnlyList<ValuationRow> ReadValuationRows(
        DatastoreConnection connection,
        ReportFilter filter,
        DateOnly asAt,
        int ceiling,
        bool includeCost,
        bool includeRetail)
    {
        // Each holding is summed off the ledger up to the as-at day: the cost
        // is the summed cost effect, the retail the product's own price. A
        // column is bare when its tier is off, which keeps it out of the read
        // rather than out of the layout.
        string sql =
            $"""
            SELECT p.uid, p.name, l.uid, l.name,
                   bu.code, bu.decimal_places,
                   {(includeRetail ? "p.retail_price_e4" : "NULL")},
                   coalesce(sum(own.qty_delta_e6), 0),
                   {(includeCost ? "coalesce(sum(own.cost_effect_e4), 0)" : "0")},
                   p.category_uid, coalesce(c.name, ''), coalesce(cp.name, ''),
                   u.factor_to_base
            FROM stock_ledger own
            JOIN product p ON p.uid = own.product_uid
            JOIN location l ON l.uid = own.location_uid
            JOIN unit u ON u.code = p.unit_code
            JOIN unit bu ON bu.code = u.base_code
            LEFT JOIN category c ON c.uid = p.category_uid
            LEFT JOIN category cp ON cp.uid = c.parent_uid
            """;

        var predicates = new List<SqlPredicate> { SqlPredicate.Bound("own.business_day <= ") };
        var binds = new List<Action<sqlite3_stmt, int>>
        {
            (statement, index) => sqlite3_bind_int(statement, index, asAt.DayNumber),
        };

        Dimensions(predicates, binds, filter, owner: "own");

        int ceilingIndex = binds.Count + 1;
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, ceiling));

        string text = Compose(
            sql,
            predicates,
            $"""
                GROUP BY own.product_uid, own.location_uid, p.uid, p.name, l.uid, l.name,
                         bu.code, bu.decimal_places, p.retail_price_e4,
                         p.category_uid, c.name, cp.name, u.factor_to_base
                HAVING coalesce(sum(own.qty_delta_e6), 0) <> 0
                ORDER BY p.name, l.name, p.uid, l.uid
                LIMIT ?{ceilingIndex};
                """);

        return CatalogRead.Many(
            connection,
            text,
            statement => Bind(statement, binds),
            statement =>
            {
                Unit baseUnit = Unit.CreateBase(
                    sqlite3_column_text(statement, 4).utf8_to_string(),
                    sqlite3_column_int(statement, 5));

                return new ValuationRow(
                    InventoryRead.Uid(statement, 0),
                    sqlite3_column_text(statement, 1).utf8_to_string(),
                    InventoryRead.Uid(statement, 2),
                    sqlite3_column_text(statement, 3).utf8_to_string(),
                    baseUnit,
                    sqlite3_column_type(statement, 6) != SQLITE_NULL
                        ? sqlite3_column_int64(statement, 6)
                        : null,
                    sqlite3_column_int64(statement, 7),
                    sqlite3_column_int64(statement, 8),
                    sqlite3_column_type(statement, 9) != SQLITE_NULL
                        ? InventoryRead.Uid(statement, 9)
                        : null,
                    sqlite3_column_text(statement, 10).utf8_to_string() ?? string.Empty,
                    sqlite3_column_text(statement, 11).utf8_to_string() ?? string.Empty,
                    sqlite3_column_int64(statement, 12));
            });
    }

    public ExpiringStockReport ReadExpiringStock(ExpiryRequest request, bool includeValue)
    {
        InventoryReportRequest report = request.Report;
        ReportFilter filter = report.Filter;
        DateOnly asAt = report.AsAtDay;
        int limit = report.Rows;

        return writer.ReadInBackground(
            connection =>
            {
                IReadOnlyList<ExpiryCandidate> stored = ReadExpiryCandidates(
                    connection,
                    filter,
                    request.Scope,
                    asAt,
                    request.HorizonDays,
                    ExpiryScanCeiling + 1,
                    includeValue);

                bool truncated = stored.Count > ExpiryScanCeiling;

                // Rows are built only for candidates whose status the scope wants. The counts
                // below cover the same filtered set.
                var rows = new List<ExpiringBatchRow>();
                Money near = Money.Zero(currency);
                Money nearValue = Money.Zero(currency);
                int withoutCost = 0;
                int withoutSupplier = 0;
                var suppliers = new HashSet<Guid>();
                int nearWindow = 0;

                foreach (ExpiryCandidate batch in stored.Take(ExpiryScanCeiling))
                {
                    // Status is never derivable from the stored columns:
                    // it depends on the day that reads it.
                    ExpiryStatus status = ExpiryClassification.Classify(
                        batch.ExpiresOn,
                        asAt,
                        batch.ReturnDays,
                        batch.DiscountDays);

                    if (!StatusWanted(request.Scope, status))
                    {
                        continue;
                    }

                    Quantity quantity = Quantity.FromScaledUnits(batch.ScaledQuantity, batch.BaseUnit);
                    Money? value = null;
                    // For an expired batch this is negative, for example −3 for a batch three days
                    // past its day.
                    int daysRemaining = batch.ExpiresOn.DayNumber - asAt.DayNumber;
                    // The near window is seven days or less, which also takes in every
                    // already-expired row that passes the scope.
                    bool inNearWindow = daysRemaining <= 7;

                    if (inNearWindow)
                    {
                        nearWindow++;
                    }

                    if (batch.SupplierUid is { } supplier)
                    {
                        suppliers.Add(supplier);
                    }
                    else
                    {
                        withoutSupplier++;
                    }

                    // The value is the received unit cost times the quantity. nearValue sums it
                    // over every listed row, and near only over those within seven days.
                    if (includeValue && batch.ScaledReceivedCost is { } cost)
                    {
                        value = Money.FromScaledUnits(cost, currency).Multiply(quantity.ToDecimal());
                        nearValue += value.Value;

                        if (inNearWindow)
                        {
                            near += value.Value;
                        }
                    }
                    else if (includeValue && batch.ScaledReceivedCost is null)
                    {
                        withoutCost++;
                    }

                    rows.Add(new ExpiringBatchRow(
                        batch.BatchUid,
                        batch.BatchNo,
                        batch.ProductUid,
                        batch.ProductName,
                        batch.LocationUid,
                        batch.LocationName,
                        batch.ExpiresOn,
                        daysRemaining,
                        status,
                        quantity,
                        value)
                    {
                        ReceivedOn = batch.ReceivedOn,
                        ReceiptNumber = batch.ReceiptNumber,
                        SupplierName = batch.SupplierName,
                    });
                }

                var result = new ExpiringStockReport(
                    [.. rows.Take(limit)],
                    request.Scope,
                    rows.Count,
                    includeValue ? nearValue : null,
                    withoutCost,
                    includeValue,
                    truncated,
                    asAt,
                    clock.Effective,
                    currency)
                {
                    NearCount = nearWindow,
                    NearValue = includeValue ? near : null,
                    SupplierCount = suppliers.Count,
                    WithoutSupplier = withoutSupplier,
                    HorizonDays = request.Scope == ExpiryScope.Within ? request.HorizonDays : 0,
                };

                return result;
            });
    }

    private static bool StatusWanted(ExpiryScope scope, ExpiryStatus status) => scope switch
    {
        ExpiryScope.Warning => status is ExpiryStatus.InReturnWindow or ExpiryStatus.InDiscountWindow,
        ExpiryScope.Expired => status is ExpiryStatus.Expired,
        ExpiryScope.Within => status is not (ExpiryStatus.NotTracked or ExpiryStatus.Expired),
        _ => false,
    };

    private static IReadOnlyList<ExpiryCandidate> ReadExpiryCandidates(
        DatastoreConnection connection,
        ReportFilter filter,
        ExpiryScope scope,
        DateOnly asAt,
        int horizonDays,
        int ceiling,
        bool includeValue)
    {
        string sql =
            $$"""
            SELECT bt.uid, bt.batch_no, p.uid, p.name, l.uid, l.name,
                   bu.code, bu.decimal_places,
                   bt.expires_on, p.expiry_return_days, p.expiry_discount_days,
                   {{(includeValue ? "bt.received_cost_e4" : "NULL")}},
                   own.qty_e6,
                   coalesce(bt.supplier_uid, gr.supplier_uid), coalesce(s.name, ''),
                   coalesce(gr.document_number, ''), gr.business_day
            FROM batch_position own
            JOIN batch bt ON bt.uid = own.batch_uid
            JOIN product p ON p.uid = bt.product_uid
            JOIN location l ON l.uid = own.location_uid
            JOIN unit u ON u.code = p.unit_code
            JOIN unit bu ON bu.code = u.base_code
            LEFT JOIN goods_receipt gr ON gr.uid = bt.receipt_uid
            LEFT JOIN supplier s ON s.uid = coalesce(bt.supplier_uid, gr.supplier_uid)
            """;

        var predicates = new List<SqlPredicate>
        {
            // Only units on hand, and only batches that carry an expiry day.
            SqlPredicate.Constant("own.qty_e6 > 0"),
            SqlPredicate.Constant("bt.expires_on IS NOT NULL"),
        };
        var binds = new List<Action<sqlite3_stmt, int>>();

        // The SQL window is only a coarse pre-filter. Each candidate is classified again in
        // memory, and StatusWanted drops those of other statuses.
        if (scope == ExpiryScope.Expired)
        {
            // Ignores product policies entirely.
            predicates.Add(SqlPredicate.Bound("bt.expires_on < "));
            binds.Add((statement, index) => sqlite3_bind_int(statement, index, asAt.DayNumber));
        }
        else if (scope == ExpiryScope.Within)
        {
            predicates.Add(SqlPredicate.Bound("bt.expires_on >= "));
            binds.Add((statement, index) => sqlite3_bind_int(statement, index, asAt.DayNumber));

            predicates.Add(SqlPredicate.Bound("bt.expires_on <= "));
            // The horizon is inclusive at both ends. For example, an as-at day of the 10th with 14
            // days reaches batches expiring on the 10th through the 24th.
            binds.Add((statement, index) => sqlite3_bind_int(statement, index, asAt.AddDays(horizonDays).DayNumber));
        }
        else
        {
            // Attention reaches as far as the widest return or discount
            // window any product declares.
            predicates.Add(SqlPredicate.Bound("bt.expires_on >= "));
            binds.Add((statement, index) => sqlite3_bind_int(statement, index, asAt.DayNumber));

            predicates.Add(SqlPredicate.Bound("bt.expires_on <= "));
            // This binder runs a second query on the same connection when Bind is called. The
            // attention horizon is therefore read at that moment, before the candidate statement
            // steps.
            binds.Add((statement, index) =>
                sqlite3_bind_int(statement, index, asAt.AddDays(WarningHorizonDays(connection)).DayNumber));
        }

        // A batch row carries the product and its position carries the location, so the two owners
        // differ here.
        Dimensions(predicates, binds, filter, "bt", "own");

        int ceilingIndex = binds.Count + 1;
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, ceiling));

        string text = Compose(
            sql,
            predicates,
            $"ORDER BY bt.expires_on, p.name, bt.batch_no, l.name, bt.uid, l.uid\nLIMIT ?{ceilingIndex};");

        return CatalogRead.Many(
            connection,
            text,
            statement => Bind(statement, binds),
            statement => new ExpiryCandidate(
                InventoryRead.Uid(statement, 0),
                sqlite3_column_text(statement, 1).utf8_to_string(),
                InventoryRead.Uid(statement, 2),
                sqlite3_column_text(statement, 3).utf8_to_string(),
                InventoryRead.Uid(statement, 4),
                sqlite3_column_text(statement, 5).utf8_to_string(),
                Unit.CreateBase(sqlite3_column_text(statement, 6).utf8_to_string(), sqlite3_column_int(statement, 7)),
                DateOnly.FromDayNumber(sqlite3_column_int(statement, 8)),
                OptionalInt(statement, 9),
                OptionalInt(statement, 10),
                sqlite3_column_type(statement, 11) != SQLITE_NULL
                    ? sqlite3_column_int64(statement, 11)
                    : null,
                sqlite3_column_int64(statement, 12),
                sqlite3_column_type(statement, 13) != SQLITE_NULL
                    ? InventoryRead.Uid(statement, 13)
                    : null,
                sqlite3_column_text(statement, 14).utf8_to_string() ?? string.Empty,
                sqlite3_column_text(statement, 15).utf8_to_string() ?? string.Empty,
                sqlite3_column_type(statement, 16) != SQLITE_NULL
                    ? DateOnly.FromDayNumber(sqlite3_column_int(statement, 16))
                    : null));
    }

    /// <summary>
    /// The widest return or discount window across the catalogue — how far
    /// past the as-at day the attention scope reaches.
    /// </summary>
    private static int WarningHorizonDays(DatastoreConnection connection)
    {
        using sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT coalesce(max(max(coalesce(expiry_return_days, 0),\n" +
            "                        coalesce(expiry_discount_days, 0))), 0)\n" +
            "FROM product;");

        return SqliteCall.Step(statement, connection.Handle)
            ? sqlite3_column_int(statement, 0)
            : 0;
    }

    private static int? OptionalInt(sqlite3_stmt statement, int index) => sqlite3_column_type(statement, index) == SQLITE_NULL
            ? null
            : sqlite3_column_int(statement, index);

    public StockLevelReport ReadStockLevels(StockLevelRequest request)
    {
        InventoryReportRequest report = request.Report;
        ReportFilter filter = report.Filter;
        DateOnly asAt = report.AsAtDay;
        // This is a 30-day window counting both ends. An as-at day of the 30th starts the window
        // on the 1st.
        DateOnly from = asAt.AddDays(-(CoverTrailingDays - 1));

        return writer.ReadInBackground(
            connection =>
            {
                IReadOnlyList<StockLevelCandidate> stored = ReadLevelCandidates(
                    connection,
                    filter,
                    request.Scope,
                    asAt,
                    from);

                // The candidate read asks for one past LevelScanCeiling, so a longer list means it
                // was cut. The classification below can drop rows, but it does not change this.
                bool truncated = stored.Count > LevelScanCeiling;

                // Any scope other than AtOrBelow is treated as the out-of-stock check.
                StockCondition wanted = request.Scope == StockLevelScope.AtOrBelow
                    ? StockCondition.LowStock
                    : StockCondition.OutOfStock;

                var rows = new List<StockLevelRow>();

                foreach (StockLevelCandidate candidate in stored.Take(LevelScanCeiling))
                {
                    // The condition is the domain's to classify; a candidate
                    // of any other condition is skipped.
                    StockCondition condition = Replenishment.Classify(candidate.OnHand, candidate.Minimum);

                    if (condition != wanted)
                    {
                        continue;
                    }

                    rows.Add(new StockLevelRow(
                        candidate.ProductUid,
                        candidate.ProductName,
                        candidate.LocationUid,
                        candidate.LocationName,
                        candidate.OnHand,
                        candidate.Minimum,
                        candidate.ReorderQuantity,
                        candidate.PreferredSupplierUid,
                        condition,
                        candidate.NetSold,
                        candidate.LastSoldOn,
                        DaysOfCover(candidate.OnHand, candidate.NetSold)));
                }

                // Lowest cover first (an uncovered line last), the alphabetic
                // floor settling the ties: the number the screen sorts the
                // take by is the one the take prints.
                rows = [.. rows
                    .OrderBy(row => !row.DaysOfCover.HasValue)
                    .ThenBy(row => row.DaysOfCover ?? 0)
                    .ThenBy(row => row.ProductName, StringComparer.Ordinal)
                    .ThenBy(row => row.LocationName, StringComparer.Ordinal)
                    .ThenBy(row => row.ProductUid)
                    .ThenBy(row => row.LocationUid)];

                var result = new StockLevelReport(
                    [.. rows.Take(report.Rows)],
                    request.Scope,
                    rows.Count,
                    CountConfiguredMinimums(connection, filter),
                    truncated,
                    CoverTrailingDays,
                    asAt,
                    clock.Effective,
                    currency);

                return result;
            });
    }

    /// <summary>
    /// How many days the stock on hand lasts at the trailing window's net
    /// sales: <c>null</c> unless something was actually sold (the screen's
    /// dash) — a forecast is never printed where no sale exists to forecast
    /// from.
    /// </summary>
    private static decimal? DaysOfCover(Quantity onHand, Quantity netSold)
        => !netSold.IsSpecified || netSold.ScaledUnits <= 0
            ? null
            : decimal.Round(
                onHand.ToDecimal() * CoverTrailingDays / netSold.ToDecimal(),
                1,
                MidpointRounding.AwayFromZero);

    private static int CountConfiguredMinimums(DatastoreConnection connection, ReportFilter filter)
    {
        // Only a minimum above zero counts as configured, the same rule the at-or-below scan uses.
        var predicates = new List<SqlPredicate> { SqlPredicate.Constant(MinimumIsSet) };
        var binds = new List<Action<sqlite3_stmt, int>>();

        Dimensions(predicates, binds, filter, owner: "own");

        // Richer than CountWhere: joined, dimensioned.
        const string sql =
            """
            SELECT count(*)
            FROM replenishment own
            JOIN product p ON p.uid = own.product_uid
            JOIN location l ON l.uid = own.location_uid
            """;

        using sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, Compose(sql, predicates, ";"));

        Bind(statement, binds);

        return SqliteCall.Step(statement, connection.Handle)
            ? sqlite3_column_int(statement, 0)
            : 0;
    }

    private static IReadOnlyList<StockLevelCandidate> ReadLevelCandidates(
        DatastoreConnection connection,
        ReportFilter filter,
        StockLevelScope scope,
        DateOnly asAt,
        DateOnly from)
    {
        // A candidate list, so the sold-over-the-window columns ride along:
        // two correlated aggregates reach the ledger per row — units sold net
        // of the window's sale reasons, and the day of the latest sale. ?1 is
        // the as-at day, ?2 the window's first day, ?3 to ?5 the sale
        // reasons, so the predicates' markers start at ?6.
        const string outOfStockText =
            """
            SELECT p.uid, p.name, l.uid, l.name,
                   bu.code, bu.decimal_places,
                   own.total_qty_e6,
                   r.minimum_e6, r.reorder_quantity_e6,
                   (SELECT ps.supplier_uid FROM product_supplier ps WHERE ps.product_uid = own.product_uid AND ps.is_preferred = 1),
                   coalesce((SELECT -sum(sl.qty_delta_e6)
                             FROM stock_ledger sl
                             WHERE sl.product_uid = own.product_uid
                               AND sl.location_uid = own.location_uid
                               AND sl.reason IN (?3, ?4, ?5)
                               AND sl.business_day >= ?2
                               AND sl.business_day <= ?1), 0),
                   (SELECT max(sl.business_day)
                    FROM stock_ledger sl
                    WHERE sl.product_uid = own.product_uid
                      AND sl.location_uid = own.location_uid
                      AND sl.reason = ?3
                      AND sl.business_day <= ?1)
            FROM stock_position own
            JOIN product p ON p.uid = own.product_uid
            JOIN location l ON l.uid = own.location_uid
            JOIN unit u ON u.code = p.unit_code
            JOIN unit bu ON bu.code = u.base_code
            LEFT JOIN replenishment r
                   ON r.product_uid = own.product_uid AND r.location_uid = own.location_uid
            """;

        // At or below minimum starts from the replenishment policies, so a
        // configured product with no position yet reads as zero on hand.
        const string criticalText =
            """
            SELECT p.uid, p.name, l.uid, l.name,
                   bu.code, bu.decimal_places,
                   coalesce(pos.total_qty_e6, 0),
                   own.minimum_e6, own.reorder_quantity_e6,
                   (SELECT ps.supplier_uid FROM product_supplier ps WHERE ps.product_uid = own.product_uid AND ps.is_preferred = 1),
                   coalesce((SELECT -sum(sl.qty_delta_e6)
                             FROM stock_ledger sl
                             WHERE sl.product_uid = own.product_uid
                               AND sl.location_uid = own.location_uid
                               AND sl.reason IN (?3, ?4, ?5)
                               AND sl.business_day >= ?2
                               AND sl.business_day <= ?1), 0),
                   (SELECT max(sl.business_day)
                    FROM stock_ledger sl
                    WHERE sl.product_uid = own.product_uid
                      AND sl.location_uid = own.location_uid
                      AND sl.reason = ?3
                      AND sl.business_day <= ?1)
            FROM replenishment own
            JOIN product p ON p.uid = own.product_uid
            JOIN location l ON l.uid = own.location_uid
            JOIN unit u ON u.code = p.unit_code
            JOIN unit bu ON bu.code = u.base_code
            LEFT JOIN stock_position pos
                   ON pos.product_uid = own.product_uid AND pos.location_uid = own.location_uid
            """;

        // The two scopes start from different tables. Out of stock reads positions, so a pair with
        // no minimum still appears. At-or-below reads policies, so a pair with no position appears
        // with zero on hand.
        string text = scope == StockLevelScope.AtOrBelow
            ? criticalText
            : outOfStockText;

        var predicates = new List<SqlPredicate>();
        var binds = new List<Action<sqlite3_stmt, int>>
        {
            (statement, index) => sqlite3_bind_int(statement, index, asAt.DayNumber),
            (statement, index) => sqlite3_bind_int(statement, index, from.DayNumber),
            (statement, index) => sqlite3_bind_int(statement, index, (int)MovementReason.Sale),
            (statement, index) => sqlite3_bind_int(statement, index, (int)MovementReason.SaleReturn),
            (statement, index) => sqlite3_bind_int(statement, index, (int)MovementReason.VoidReversal),
        };

        // The pre-filter matches the scope's starting table. Final membership is still decided by
        // Replenishment.Classify.
        predicates.Add(SqlPredicate.Constant(scope == StockLevelScope.AtOrBelow
            ? MinimumIsSet
            : IsOutOfStock));

        Dimensions(predicates, binds, filter, owner: "own");

        // The extra row past the scan ceiling signals truncation without
        // the full count.
        int ceilingIndex = binds.Count + 1;
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, LevelScanCeiling + 1));

        // The 6 here matches the five fixed binders above. If the fixed markers are changed, this
        // number must change with them, or the filter's markers will collide with the window's.
        string composedText = Compose(text, predicates, $"ORDER BY p.name, l.name, p.uid, l.uid\nLIMIT ?{ceilingIndex};", 6);

        return CatalogRead.Many(
            connection,
            composedText,
            statement => Bind(statement, binds),
            statement =>
            {
                Unit baseUnit = Unit.CreateBase(
                    sqlite3_column_text(statement, 4).utf8_to_string(),
                    sqlite3_column_int(statement, 5));

                return new StockLevelCandidate(
                    InventoryRead.Uid(statement, 0),
                    sqlite3_column_text(statement, 1).utf8_to_string(),
                    InventoryRead.Uid(statement, 2),
                    sqlite3_column_text(statement, 3).utf8_to_string(),
                    Quantity.FromScaledUnits(sqlite3_column_int64(statement, 6), baseUnit),
                    OptionalQuantity(statement, 7, baseUnit),
                    OptionalQuantity(statement, 8, baseUnit),
                    InventoryRead.OptionalUid(statement, 9),
                    Quantity.FromScaledUnits(sqlite3_column_int64(statement, 10), baseUnit),
                    OptionalDay(statement, 11));
            });
    }

    /// <summary>
    /// A NULL column becomes null rather than zero, so a missing minimum is distinct from a minimum
    /// of zero.
    /// </summary>
    private static Quantity? OptionalQuantity(sqlite3_stmt statement, int index, Unit baseUnit)
        => sqlite3_column_type(statement, index) == SQLITE_NULL
            ? null
            : Quantity.FromScaledUnits(sqlite3_column_int64(statement, index), baseUnit);

    private static DateOnly? OptionalDay(sqlite3_stmt statement, int index)
        => sqlite3_column_type(statement, index) == SQLITE_NULL
            ? null
            : DateOnly.FromDayNumber(sqlite3_column_int(statement, index));

    /// <summary>Writes a report's filter into a hand-written statement.</summary>
    /// <param name="predicates">The statement's WHERE terms so far.</param>
    /// <param name="binds">Its binder list, parallel to the markers.</param>
    /// <param name="filter">The caller's filter — empty writes no term at all.</param>
    /// <param name="owner">
    /// The alias of the table holding <c>product_uid</c> and
    /// <c>location_uid</c>.
    /// </param>
    private static void Dimensions(
        List<SqlPredicate> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        ReportFilter filter,
        string owner)
        => Dimensions(predicates, binds, filter, owner, owner);

    // Product and location may sit on different tables: a batch names the
    // product, its position the location.
    private static void Dimensions(
        List<SqlPredicate> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        ReportFilter filter,
        string productOwner,
        string locationOwner)
    {
        // Every statement passed here must alias its location table as l and its product table as
        // p. The branch, category and brand terms name those aliases directly, whatever the owner
        // arguments say.
        if (filter.LocationUid is { } location)
        {
            predicates.Add(SqlPredicate.Bound($"{locationOwner}.location_uid = "));

            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, location));
        }

        if (filter.BranchUid is { } branch)
        {
            // Every branch location's rows, not a named one.
            predicates.Add(SqlPredicate.Bound("l.branch_uid = "));

            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, branch));
        }

        if (filter.ProductUid is { } product)
        {
            predicates.Add(SqlPredicate.Bound($"{productOwner}.product_uid = "));

            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, product));
        }

        if (filter.CategoryUid is { } category)
        {
            predicates.Add(SqlPredicate.Bound("p.category_uid = "));

            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, category));
        }

        if (filter.BrandUid is { } brand)
        {
            predicates.Add(SqlPredicate.Bound("p.brand_uid = "));

            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, brand));
        }
    }

    private static string Compose(
        string select,
        List<SqlPredicate> predicates,
        string tail,
        int firstPredicateIndex = 1)
    {
        if (predicates.Count == 0)
        {
            // With no terms at all, WHERE is omitted entirely instead of being written empty.
            return $"{select} {tail}";
        }

        var bounds = new string[predicates.Count];

        // Every term is ANDed; a bound term takes the next numbered marker.
        int placeholder = firstPredicateIndex;

        for (int i = 0; i < predicates.Count; i++)
        {
            SqlPredicate predicate = predicates[i];

            if (!predicate.TakesMarker)
            {
                bounds[i] = predicate.Text;

                continue;
            }

            string marker = $"?{placeholder++}";

            // A term that ends in a closing paren takes its marker inside it.
            bounds[i] = predicate.Text.EndsWith(')')
                ? predicate.Text[..^1] + marker + ")"
                : predicate.Text + marker;
        }

        // Every term is joined with AND. No OR is composed here, so a term needing one must
        // bracket it within its own text.
        return $"{select} WHERE {string.Join(" AND ", bounds)} {tail}";
    }

    private static void Bind(sqlite3_stmt statement, List<Action<sqlite3_stmt, int>> binds)
    {
        for (int i = 0; i < binds.Count; i++)
        {
            // SQLite markers are 1-based, so binder i fills ?{i+1}. This only lines up because
            // every marker in the composed text was numbered in the same order the binders were
            // added.
            binds[i](statement, i + 1);
        }
    }

    /// <summary>
    /// One ledger running tally: the position's figures, so
    /// everything the fold divides by is a subtraction over the stamped
    /// journal and never a derived rate.
    /// </summary>
    /// <param name="ScaledQuantity">The running quantity at the scaled scale.</param>
    /// <param name="ScaledValue">The running cost value at the scaled scale.</param>
    private readonly record struct LedgerBalance(long ScaledQuantity, long ScaledValue);

    /// <summary>One ledger group — product, location and reason — as read.</summary>
    /// <param name="ProductUid">The product moved.</param>
    /// <param name="ProductName">The product's name.</param>
    /// <param name="LocationUid">The location it moved at.</param>
    /// <param name="LocationName">The location's name.</param>
    /// <param name="BaseUnit">The product's base unit.</param>
    /// <param name="Reason">The reason code (an unknown one survives as its number).</param>
    /// <param name="Entries">How many movements the group folds.</param>
    /// <param name="ScaledQuantity">The summed signed quantity delta.</param>
    /// <param name="ScaledValue">The summed cost effect — zero when money is not shown.</param>
    private readonly record struct MovementRow(
        Guid ProductUid,
        string ProductName,
        Guid LocationUid,
        string LocationName,
        Unit BaseUnit,
        int Reason,
        int Entries,
        long ScaledQuantity,
        long ScaledValue);

    /// <summary>
    /// One batch's position at its location, with the receipt's unit cost
    /// read only when money is shown: value is quantity times the cost the
    /// batch was received at, never the price today.
    /// </summary>
    /// <param name="BatchUid">The batch.</param>
    /// <param name="BatchNo">Its human-readable reference.</param>
    /// <param name="ProductUid">The product the batch stocks.</param>
    /// <param name="ProductName">The product's name.</param>
    /// <param name="LocationUid">The location the batch sits at.</param>
    /// <param name="LocationName">The location's name.</param>
    /// <param name="BaseUnit">The product's base unit.</param>
    /// <param name="ExpiresOn">The batch's stated expiry day.</param>
    /// <param name="ReturnDays">The product's supplier-return window, when it declares one.</param>
    /// <param name="DiscountDays">The product's clearance window, when it declares one.</param>
    /// <param name="ScaledReceivedCost">The receipt's unit cost at the scaled scale; null when unknown or money is not shown.</param>
    /// <param name="ScaledQuantity">The quantity at the scaled scale.</param>
    /// <param name="SupplierUid">The supplier the batch came from, declared on its line or inherited off the receipt.</param>
    /// <param name="SupplierName">The supplier's name; empty when unknown.</param>
    /// <param name="ReceiptNumber">
    /// The document number of the receipt that brought the batch in; empty when
    /// it entered any other way.
    /// </param>
    /// <param name="ReceivedOn">The receipt's business day; unknown alongside the number.</param>
    private readonly record struct ExpiryCandidate(
        Guid BatchUid,
        string BatchNo,
        Guid ProductUid,
        string ProductName,
        Guid LocationUid,
        string LocationName,
        Unit BaseUnit,
        DateOnly ExpiresOn,
        int? ReturnDays,
        int? DiscountDays,
        long? ScaledReceivedCost,
        long ScaledQuantity,
        Guid? SupplierUid,
        string SupplierName,
        string ReceiptNumber,
        DateOnly? ReceivedOn);

    /// <summary>
    /// One stock-check candidate: the pair's stock on hand and its
    /// replenishment policy, joined once in the candidate query rather than
    /// per row. The window columns ride the same read: units sold over the
    /// trailing days and the day of the latest sale at or before the as-at
    /// day; the <see cref="StockCondition"/> is derived from the balance and
    /// minimum and is not selected.
    /// </summary>
    /// <param name="ProductUid">The product held.</param>
    /// <param name="ProductName">Its name.</param>
    /// <param name="LocationUid">The holding location.</param>
    /// <param name="LocationName">Its name.</param>
    /// <param name="OnHand">The stock on hand.</param>
    /// <param name="Minimum">The declared minimum, when one is set.</param>
    /// <param name="ReorderQuantity">The declared reorder quantity, when one is set.</param>
    /// <param name="PreferredSupplierUid">The supplier the pair is preferably bought from, when declared.</param>
    /// <param name="NetSold">Units sold net of the other sale reasons over the window.</param>
    /// <param name="LastSoldOn">The day of the pair's latest sale at or before the as-at day, when one exists.</param>
    private readonly record struct StockLevelCandidate(
        Guid ProductUid,
        string ProductName,
        Guid LocationUid,
        string LocationName,
        Quantity OnHand,
        Quantity? Minimum,
        Quantity? ReorderQuantity,
        Guid? PreferredSupplierUid,
        Quantity NetSold,
        DateOnly? LastSoldOn);

    /// <summary>
    /// What the valuation's scan reads per holding, before it becomes a row.
    /// </summary>
    /// <param name="ProductUid">The product held.</param>
    /// <param name="ProductName">Its name.</param>
    /// <param name="LocationUid">The holding location.</param>
    /// <param name="LocationName">Its name.</param>
    /// <param name="BaseUnit">The product's base unit.</param>
    /// <param name="ScaledRetailPrice">The product's price at the scaled scale, when it names one; retail tier only.</param>
    /// <param name="ScaledQuantity">The holding's quantity at the scaled scale.</param>
    /// <param name="ScaledCost">The summed cost effect at the scaled scale; cost tier only.</param>
    /// <param name="CategoryUid">The product's own category; absent for the uncategorised fold.</param>
    /// <param name="CategoryName">The category's name; empty when uncategorised.</param>
    /// <param name="ParentCategoryName">The category's parent's name; empty when it has none.</param>
    private readonly record struct ValuationRow(
        Guid ProductUid,
        string ProductName,
        Guid LocationUid,
        string LocationName,
        Unit BaseUnit,
        long? ScaledRetailPrice,
        long ScaledQuantity,
        long ScaledCost,
        Guid? CategoryUid,
        string CategoryName,
        string ParentCategoryName,
        long FactorToBase);

    /// <summary>One category's running totals while the valuation rows are folded.</summary>
    private sealed class CategoryFold(string name, string parentName, Currency currency)
    {
        public string Name { get; } = name;

        public string ParentName { get; } = parentName;

        public HashSet<Guid> Products { get; } = [];

        public Money Cost { get; set; } = Money.Zero(currency);

        public Money Retail { get; set; } = Money.Zero(currency);

        public Money PricedCost { get; set; } = Money.Zero(currency);
    }
}
