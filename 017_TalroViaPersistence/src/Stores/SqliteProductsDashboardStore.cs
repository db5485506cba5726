using System.Globalization;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Reads the whole canvas's ranked catalog leaders over one
/// local‑business‑day range on the datastore's serialised path of
/// its own – catalog‑owned figures only, each kept to its proper own unit:
/// the stock one right‑side figure, the
/// sold and returned quantities with the unit they are counted in, and the sold and returned values.
/// </summary>
/// <remarks>
/// <para>
/// <b>Held vs sold basis.</b> The held figure and its in‑stock
/// count are an account‑derived snapshot "right now" under the caller's
/// stock scope; the ranked leaders, their value and quantity figures, the
/// sold series, and the cost figures are changes over the range.
/// </para>
/// <para>
/// <b>Net of returns.</b> The leaders are ordered by the
/// sold figures net of what a live return document took back, and their
/// value and cost figures carry the same reduction; the quantity figures
/// carry the quantity a return line credits back too.
/// </para>
/// </remarks>
public sealed class SqliteProductsDashboardStore : IProductsDashboardStore
{
    private readonly DatastoreWriter writer;
    private readonly Currency currency;

    public SqliteProductsDashboardStore(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <summary>
    /// A sale that counts: its business day lies inside the range, it is
    /// completed, and no void record stands against it.
    /// </summary>
    private const string SaleScope =
        "s.business_day BETWEEN ?1 AND ?2\n" +
        "  AND s.status = 0\n" +
        "  AND NOT EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid = s.uid)";

    /// <summary>
    /// Each row is one unit grouping of one product; column 6 is the latest business day that
    /// grouping was sold on, used to pick the unit that names the product's figure. The net value
    /// adds the discount back onto the line's net amount.
    /// </summary>
    private static readonly string SoldSql =
        $"SELECT l.product_uid, {PackLineReads.ReportedUnitCode("l")}, {PackLineReads.ReportedUnitPlaces("l")},\n" +
        "       coalesce(sum(l.qty_e6), 0), coalesce(sum(l.gross_e4), 0),\n" +
        "       coalesce(sum(l.net_e4 + l.discount_e4), 0), max(s.business_day),\n" +
        $"       l.unit_factor, coalesce({PackLineReads.OwnUnitFactor("l")}, 1)\n" +
        "FROM sale s\n" +
        "JOIN sale_line l ON l.sale_uid = s.uid\n" +
        "WHERE";

    /// <summary>
    /// The lines are grouped per unit the receipt line reported its quantity
    /// in; the product's figure then takes the unit most recently
    /// reported and counts every row's quantity in the product's own unit.
    /// </summary>
    private static readonly string SoldGroup =
        $"GROUP BY l.product_uid, {PackLineReads.ReportedUnitCode("l")}, {PackLineReads.ReportedUnitPlaces("l")}, " +
        $"l.unit_factor, coalesce({PackLineReads.OwnUnitFactor("l")}, 1);";

    /// <summary>
    /// Only products of type 1 that have no child products are counted, and the quantity and value
    /// are summed over every location of the one branch bound to ?1, so the held figure is per
    /// product across that branch.
    /// </summary>
    private const string HeldSql =
        "SELECT sp.product_uid, sum(sp.total_qty_e6), sum(sp.total_value_e4)\n" +
        "FROM stock_position sp\n" +
        "JOIN location l ON l.uid = sp.location_uid AND l.branch_uid = ?1\n" +
        "JOIN product p ON p.uid = sp.product_uid\n" +
        "WHERE p.type = 1 AND NOT EXISTS (SELECT 1 FROM product child WHERE child.parent_uid = p.uid)\n" +
        "GROUP BY sp.product_uid;";

    /// <summary>
    /// Shares parameters ?1 and ?2 with the sale queries, so the same range binder serves both
    /// sides.
    /// </summary>
    private static readonly string ReturnScope =
        "d.business_day BETWEEN ?1 AND ?2\n  AND " + Sales.ReturnStanding.Live("d.uid");

    /// <summary>
    /// Every column is qualified with its table's alias, so the join of
    /// <c>return_line</c> to <c>return_document</c> stays unambiguous
    /// (trap SQL‑1).
    /// </summary>
    private static readonly string ReturnedSql =
        $"SELECT r.product_uid, coalesce(sum(r.qty_e6), 0), coalesce(sum(r.gross_e4), 0), coalesce(sum(r.net_e4), 0),\n" +
        $"       r.unit_factor, coalesce({PackLineReads.OwnUnitFactor("r")}, 1)\n" +
        "FROM return_document d\n" +
        "JOIN return_line r ON r.return_uid = d.uid\n" +
        "WHERE " + ReturnScope + "\n" +
        $"GROUP BY r.product_uid, r.unit_factor, coalesce({PackLineReads.OwnUnitFactor("r")}, 1);";

    public ProductsDashboardRead Read(ProductsDashboardSearch search)
    {
        ArgumentNullException.ThrowIfNull(search);
        var money = this.currency;

        var (snapshot, held, sold, soldCost, days) = this.writer.ReadInBackground<(
            ProductListSnapshot Snapshot,
            IReadOnlyList<ProductHeld> Held,
            IReadOnlyList<ProductSold> Sold,
            IReadOnlyList<ProductSoldCost> SoldCost,
            List<ProductSoldDay> Days)>(connection =>
        {
            // Binds the business-day range as day numbers to ?1 and ?2; every range query here
            // relies on those two positions.
            void Range(sqlite3_stmt statement)
            {
                raw.sqlite3_bind_int(statement, 1, search.From.DayNumber);
                raw.sqlite3_bind_int(statement, 2, search.To.DayNumber);
            }

            var snapshot = SqliteProductListSource.ReadOn(
                connection, search.SoldSince, money);

            // The held side reads the account snapshot under the caller's
            // stock scope; `null` means the caller's identity
            // holds no stock right anywhere, and the canvas shows no stock
            // figure then.
            var heldScope = search.Stock;
            // A null held list is distinct from an empty one: null means no stock scope at all,
            // empty means a scope with nothing held.
            IReadOnlyList<ProductHeld> held = heldScope is null
                ? null
                : CatalogRead.Many(connection, HeldSql,
                    statement => SecurityRowStamp.BindUid(statement, 1, heldScope.BranchUid),
                    statement => new ProductHeld(
                        InventoryRead.Uid(statement, 0),
                        raw.sqlite3_column_int64(statement, 1),
                        raw.sqlite3_column_int64(statement, 2)));

            // Without the right to read sales there are no leaders, no
            // series and no cost at all.
            if (!search.ReadSales)
            {
                return (snapshot, held, Array.Empty<ProductSold>(), Array.Empty<ProductSoldCost>(), new List<ProductSoldDay>());
            }

            // Returns are subtracted before ranking, so a product whose sales were all taken back
            // ranks by its net figure rather than its gross one.
            var soldRows = ProductsDashboardComputation.NetOfReturns(Sold(connection, Range), Returned(connection, Range));

            // The ranked set – both charts read from the same set.
            var leaders = ProductsDashboardComputation.Ranked(soldRows, snapshot)
                .Take(search.Leaders)
                .Select(row => row.ProductUid)
                .ToList();

            // Cost is read only when ReadCost is set and is netted against the cost the return
            // movements carried; without it the list is empty rather than null.
            IReadOnlyList<ProductSoldCost> soldCost = search.ReadCost
                ? ProductsDashboardComputation.NetCostOfReturns(
                    Costs(connection, Range), ReturnedCosts(connection, Range))
                : Array.Empty<ProductSoldCost>();

            // The series is read only for the leaders, so it always matches the ranked set the
            // charts share.
            return (snapshot, held, soldRows, soldCost, Days(connection, search, leaders));
        });

        return new ProductsDashboardRead(money, snapshot, held, sold, soldCost, days);
    }

    private List<ProductSold> Sold(DatastoreConnection connection, Action<sqlite3_stmt> range)
    {
        // Each grouping's quantity is converted to the product's own unit before summing, so rows
        // reported in different units can be added together.
        return CatalogRead.Many(connection,
                SoldSql + " " + SaleScope + " " + SoldGroup,
                range,
                statement => (
                    ProductUid: InventoryRead.Uid(statement, 0),
                    UnitCode: raw.sqlite3_column_type(statement, 1) == raw.SQLITE_NULL
                        ? string.Empty
                        : raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                    UnitPlaces: raw.sqlite3_column_int(statement, 2),
                    Quantity: PackLineReads.InOwnUnit(
                        raw.sqlite3_column_int64(statement, 3),
                        raw.sqlite3_column_int64(statement, 7),
                        raw.sqlite3_column_int64(statement, 8)),
                    Gross: raw.sqlite3_column_int64(statement, 4),
                    Net: raw.sqlite3_column_int64(statement, 5),
                    LastDay: raw.sqlite3_column_int(statement, 6)))
            .GroupBy(row => row.ProductUid)
            .Select(group =>
            {
                // The unit the product was most recently sold in names the
                // whole figure.
                var reported = group
                    .OrderByDescending(row => row.LastDay)
                    .ThenBy(row => row.UnitCode, StringComparer.Ordinal)
                    .First();

                // The sums are checked, so a total beyond the range of a long throws rather than
                // wrapping into a wrong figure.
                return new ProductSold(
                    group.Key,
                    reported.UnitCode,
                    reported.UnitPlaces,
                    group.Aggregate(0L, (sum, row) => checked(sum + row.Quantity)),
                    Money.FromScaledUnits(group.Aggregate(0L, (sum, row) => checked(sum + row.Gross)), this.currency),
                    Money.FromScaledUnits(group.Aggregate(0L, (sum, row) => checked(sum + row.Net)), this.currency));
            })
            .ToList();
    }

    /// <summary>
    /// The fold effect is negated when read because a sale movement takes value out of stock; a
    /// sale and its void reinstatement net against each other in the same sum. count(*) counts
    /// movements, count(f.effect_e4) those with a fold effect, and the cost flag holds only when
    /// the two match. A movement with no successful fold run yields null through the LEFT JOIN and
    /// lowers the second count, so the flag turns false while the sum still adds what was found.
    /// </summary>
    private List<ProductSoldCost> Costs(DatastoreConnection connection, Action<sqlite3_stmt> range)
    {
        // TC‑3: <c>sale_line</c> carries no UNIQUE over (sale_uid, product_uid)
        // and the same product can legitimately appear twice on one receipt.
        // Joining the lines straight to the movement's <c>source_uid</c> would
        // then count the shared movement once per matching line, and every sum
        // over it with it, so the lines are de‑duplicated per receipt and
        // product first.
        return CatalogRead.Many(connection,
            string.Create(CultureInfo.InvariantCulture,
                $"SELECT g.product_uid, coalesce(sum(f.effect_e4), 0), count(*), count(f.effect_e4)\n" +
                $"FROM (SELECT DISTINCT s.uid AS sale_uid, l.product_uid AS product_uid\n" +
                $"      FROM sale s JOIN sale_line l ON l.sale_uid = s.uid\n      WHERE {SaleScope}) AS g\n" +
                $"JOIN stock_ledger AS m\n" +
                $"  ON m.source_uid = g.sale_uid\n" +
                $" AND m.product_uid = g.product_uid\n" +
                $" AND m.reason IN ({(int)MovementReason.Sale}, {(int)MovementReason.VoidReversal})\n" +
                $"LEFT JOIN (\n" +
                $"    SELECT i.stock_ledger_uid AS movement_uid, sum(i.cost_effect_e4) AS effect_e4\n" +
                $"    FROM cost_fold_input AS i\n" +
                $"    JOIN cost_fold_run AS r ON r.uid = i.run_uid\n" +
                $"    WHERE r.outcome = 1\n" +
                $"    GROUP BY i.stock_ledger_uid\n" +
                $"    HAVING count(i.cost_effect_e4) > 0) AS f ON f.movement_uid = m.uid\n" +
                $"GROUP BY g.product_uid;"),
            range,
            statement => new ProductSoldCost(
                InventoryRead.Uid(statement, 0),
                Money.FromScaledUnits(-raw.sqlite3_column_int64(statement, 1), this.currency),
                // A product carries cost of its own for the range only when
                // every one of its movements carries a fold effect.
                raw.sqlite3_column_int(statement, 2) ==
                    raw.sqlite3_column_int(statement, 3)))
            .ToList();
    }

    /// <summary>
    /// Quantities are grouped per unit factor and converted to the product's own unit, so they
    /// subtract directly from the sold quantity. The returned net value has no discount added back,
    /// unlike the sold one.
    /// </summary>
    private List<ProductReturned> Returned(DatastoreConnection connection, Action<sqlite3_stmt> range)
    {
        return CatalogRead.Many(connection, ReturnedSql, range,
            statement => new ProductReturned(
                InventoryRead.Uid(statement, 0),
                PackLineReads.InOwnUnit(
                    raw.sqlite3_column_int64(statement, 1),
                    raw.sqlite3_column_int64(statement, 4),
                    raw.sqlite3_column_int64(statement, 5)),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), this.currency),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 3), this.currency)))
            .ToList();
    }

    /// <summary>
    /// Unlike the sale side the effect is taken as stored, without negation, so its sign is the one
    /// the ledger records for a return movement. Only return-to-supplier movements are joined, and
    /// the returns are de-duplicated per document and product for the same reason as the sale
    /// lines.
    /// </summary>
    private List<ProductReturnedCost> ReturnedCosts(DatastoreConnection connection, Action<sqlite3_stmt> range)
    {
        return CatalogRead.Many(connection,
            string.Create(CultureInfo.InvariantCulture,
                $"SELECT g.product_uid, coalesce(sum(f.effect_e4), 0), count(*), count(f.effect_e4)\n" +
                $"FROM (SELECT DISTINCT d.uid AS return_uid, r.product_uid AS product_uid\n" +
                $"      FROM return_document d JOIN return_line r ON r.return_uid = d.uid\n      WHERE {ReturnScope}) AS g\n" +
                $"JOIN stock_ledger AS m\n" +
                $"  ON m.source_uid = g.return_uid\n" +
                $" AND m.product_uid = g.product_uid\n" +
                $" AND m.reason = {(int)MovementReason.SaleReturn}\n" +
                $"LEFT JOIN (\n" +
                $"    SELECT i.stock_ledger_uid AS movement_uid, sum(i.cost_effect_e4) AS effect_e4\n" +
                $"    FROM cost_fold_input AS i\n" +
                $"    JOIN cost_fold_run AS r ON r.uid = i.run_uid\n" +
                $"    WHERE r.outcome = 1\n" +
                $"    GROUP BY i.stock_ledger_uid\n" +
                $"    HAVING count(i.cost_effect_e4) > 0) AS f ON f.movement_uid = m.uid\n" +
                $"GROUP BY g.product_uid;"),
            range,
            statement => new ProductReturnedCost(
                InventoryRead.Uid(statement, 0),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), this.currency),
                raw.sqlite3_column_int(statement, 2) ==
                    raw.sqlite3_column_int(statement, 3)))
            .ToList();
    }

    /// <summary>
    /// The ranked leaders' per‑day series: only the products that made the
    /// ranked set.
    /// </summary>
    private List<ProductSoldDay> Days(
        DatastoreConnection connection, ProductsDashboardSearch search, List<Guid> leaders)
    {
        // With no leaders an IN list would be empty, which is not valid SQL, so the query is
        // skipped.
        if (leaders.Count == 0)
        {
            return [];
        }

        // Leader placeholders start at ?3 because ?1 and ?2 hold the day range; three leaders give
        // "?3, ?4, ?5".
        var placeholders = string.Join(
            ", ", leaders.Select((_, index) => "?" + FormattableString.Invariant($"{index + 3}")));

        // The series sums gross values only and is not net of returns, so a day's figure can
        // exceed the product's net total.
        return CatalogRead.Many(connection,
            "SELECT l.product_uid, s.business_day, coalesce(sum(l.gross_e4), 0) " +
            "FROM sale s JOIN sale_line l ON l.sale_uid = s.uid " +
            "WHERE s.business_day BETWEEN ?1 AND ?2\n" +
            "  AND s.status = 0\n" +
            "  AND NOT EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid = s.uid) " +
            $"AND l.product_uid IN ({placeholders}) GROUP BY l.product_uid, s.business_day;",
            statement =>
            {
                // Binds the same range here and also the leader uids at positions 3 onward,
                // matching the placeholders built above.
                raw.sqlite3_bind_int(statement, 1, search.From.DayNumber);
                raw.sqlite3_bind_int(statement, 2, search.To.DayNumber);
                for (var index = 0; index < leaders.Count; index++)
                {
                    SecurityRowStamp.BindUid(statement, index + 3, leaders[index]);
                }
            },
            statement => new ProductSoldDay(
                InventoryRead.Uid(statement, 0),
                DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 1)),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), this.currency)))
            .ToList();
    }
}
