/*
 * Builds a sales summary from SQLite in one background read: finalised sale header totals, live
 * return totals, payment method totals, a products page and, when asked, the folded cost. Every
 * query is assembled the same way: the filter helpers append predicate fragments and matching bind
 * actions in lockstep, Compose numbers the fragments ?1..?n in list order, and Bind applies the
 * actions at those same positions, so the two lists must stay aligned. Cost comes from joining
 * sale or return stock movements to the summed effect of finalised fold runs. A movement with no
 * folded effect joins as NULL, and any FoldedCost whose folded count falls short of its movement
 * count yields no money. The products page reads one row past a fixed ceiling to detect
 * truncation, merges rows by product name, nets returned quantity and value into them, and
 * withholds cost for the names of any product sold under several names.
 */
using TalroVia.Application.Reporting;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using static TalroVia.Persistence.Engine.SqliteCall;

namespace TalroVia.Persistence.Reporting;

/// <summary>
/// The sales report store's read path: totals from the finalised, unvoided
/// sale headers, returns from the live return documents, the payment method
/// split, the products page and the period cost fold.
/// </summary>
/// <remarks>
/// Cost is the fold as it stands, so the answer changes when any cost lands.
/// The cost join is a <c>LEFT JOIN</c> over every sale movement; a cost with
/// any movement the fold left uncosted is reported as Undetermined.
/// </remarks>
[EditionFeature(Feature.SalesReporting)]
public sealed class SqliteSalesReportStore : ISalesReportStore
{
    // The folded cost effect per stock movement over the finalised fold runs,
    // shared by the product, return and period cost reads.
    internal const string FoldedMovementCost = "(\n    SELECT i.stock_ledger_uid AS movement_uid, sum(i.cost_effect_e4) AS effect_e4\n    FROM cost_fold_input AS i\n    JOIN cost_fold_run AS r ON r.uid = i.run_uid\n    WHERE r.outcome = 1\n    GROUP BY i.stock_ledger_uid\n    HAVING count(i.cost_effect_e4) > 0)";

    /// <summary>
    /// Bound to sale.status by FinalisedDays, so only sales with this status reach any sale-side
    /// total, method split, product row or cost.
    /// </summary>
    private const int Finalised = 0;

    // The uncosted count of each day's newest finalised fold generation, over
    // a range of business days.
    private const string UncostedMovementsSql = "SELECT coalesce(sum(r.uncosted_count), 0)\n" +
        "FROM cost_fold_run AS r\n" +
        "WHERE r.outcome = 1\n" +
        "  AND r.business_day >= ?1\n" +
        "  AND r.business_day <= ?2\n" +
        "  AND r.generation = (\n        SELECT max(r2.generation) FROM cost_fold_run AS r2\n        WHERE r2.business_day = r.business_day AND r2.outcome = 1);";

    /// <summary>
    /// One row per sale movement (reasons 2 and 20) whose source is a sale. count(*) counts every
    /// movement and count(f.effect_e4) only those with a folded effect, so the two differ by the
    /// uncosted movements. FoldedMovementCost's HAVING drops movements whose fold inputs all had
    /// NULL effects, so those also join as NULL. ReadProductCosts appends the WHERE and GROUP BY
    /// m.product_uid.
    /// </summary>
    private static readonly string ProductCostSql =
        "SELECT m.product_uid,\n" +
        "       coalesce(sum(f.effect_e4), 0),\n" +
        "       count(*),\n" +
        "       count(f.effect_e4)\n" +
        "FROM stock_ledger AS m\n" +
        "JOIN sale ON sale.uid = m.source_uid\n" +
        "         AND m.reason IN (2, 20)\n" +
        "LEFT JOIN " + FoldedMovementCost + " AS f ON f.movement_uid = m.uid";

    /// <summary>
    /// Same join as ProductCostSql, folded into one row. The constant 0 pads column 0 so
    /// ReadFoldedCost reads effect, movement count and folded count from columns 1 to 3, as it does
    /// for the per-product shapes. Column 4 counts distinct business days with at least one
    /// unfolded movement: two such movements on one day and one on another give 2.
    /// </summary>
    private static readonly string PeriodCostSql =
        "SELECT 0,\n" +
        "       coalesce(sum(f.effect_e4), 0),\n" +
        "       count(*),\n" +
        "       count(f.effect_e4),\n" +
        "       count(DISTINCT CASE WHEN f.effect_e4 IS NULL THEN sale.business_day END)\n" +
        "FROM stock_ledger AS m\n" +
        "JOIN sale ON sale.uid = m.source_uid\n" +
        "         AND m.reason IN (2, 20)\n" +
        "LEFT JOIN " + FoldedMovementCost + " AS f ON f.movement_uid = m.uid";

    /// <summary>
    /// Supplies the background read that runs every query here on one connection.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    /// <summary>
    /// Stamps every Money built from e4 scaled units, and the summary itself.
    /// </summary>
    private readonly Currency currency;

    public SqliteSalesReportStore(
        DatastoreWriter writer,
        IClock clock,
        Currency currency)
    {
        // Only writer and clock are checked; currency is stored as given.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.clock = clock;
        this.currency = currency;
    }

    /// <summary>
    /// All four reads run inside one ReadInBackground callback on the same connection: header,
    /// returns, methods, then products. The product read also computes the period cost, unfolded
    /// days and uncosted movements when includeCost is set.
    /// </summary>
    public TalroVia.Application.Reporting.SalesSummary Read(SalesSummaryRequest request, bool includeCost)
    {
        var filter = request.Filter;
        // A ProductLimit of zero or less falls back to ten names on the products page.
        var productLimit = request.ProductLimit > 0 ? request.ProductLimit : 10;
        return writer.ReadInBackground(connection =>
        {
            var header = ReadHeader(connection, filter);
            var returns = ReadReturns(connection, filter);
            var methods = ReadMethods(connection, filter);
            var products = ReadProducts(connection, filter, productLimit, includeCost);
            return new TalroVia.Application.Reporting.SalesSummary(
                SalesSummaryVerdict.Loaded,
                request.Range,
                header.SaleCount,
                header.LineCount,
                Money.FromScaledUnits(header.Subtotal, currency),
                Money.FromScaledUnits(header.Discount, currency),
                Money.FromScaledUnits(header.Tax, currency),
                Money.FromScaledUnits(header.Total, currency),
                Money.FromScaledUnits(returns, currency),
                products.Cost,
                products.Status,
                products.UnfoldedDays,
                products.UncostedMovements,
                methods,
                products.Products,
                products.Truncated,
                clock.Effective,
                currency);
        });
    }

    /// <summary>
    /// Sums finalised, unvoided sales in range, narrowed by the header dimensions. The line count
    /// sums a correlated per-sale count of sale_line rows, and the discount column adds item and
    /// invoice discounts. An aggregate without GROUP BY returns one row even when nothing matches,
    /// and coalesce turns its sums into zero.
    /// </summary>
    private static (int SaleCount, int LineCount, long Subtotal, long Discount,
        long Tax, long Total) ReadHeader(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        var predicates = new List<string>();
        var binds = new List<Action<SQLitePCL.sqlite3_stmt, int>>();
        FinalisedDays(predicates, binds, filter.Range);
        SaleDimensions(predicates, binds, filter);
        var statement = PrepareForRead(connection.Handle, Compose(
            "SELECT count(*),\n" +
            "       coalesce(sum((SELECT count(*) FROM sale_line WHERE sale_line.sale_uid = sale.uid)), 0),\n" +
            "       coalesce(sum(subtotal_e4), 0),\n" +
            "       coalesce(sum(item_discount_e4 + invoice_discount_e4), 0),\n" +
            "       coalesce(sum(tax_e4), 0),\n" +
            "       coalesce(sum(total_e4), 0)\n" +
            "FROM sale", predicates, ";"));
        try
        {
            Bind(statement, binds);
            return Step(statement, connection.Handle)
                ? (raw.sqlite3_column_int(statement, 0),
                    raw.sqlite3_column_int(statement, 1),
                    raw.sqlite3_column_int64(statement, 2),
                    raw.sqlite3_column_int64(statement, 3),
                    raw.sqlite3_column_int64(statement, 4),
                    raw.sqlite3_column_int64(statement, 5))
                : (0, 0, 0L, 0L, 0L, 0L);
        }
        finally
        {
            // Runs in finally, so the prepared statement is released even when Bind or Step
            // throws.
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Sums total_e4 over live return documents in range, narrowed by the return-side dimensions.
    /// Read reports it beside the sale totals; it is not subtracted from them.
    /// </summary>
    private static long ReadReturns(DatastoreConnection connection, ReportFilter filter)
    {
        var predicates = new List<string>();
        var binds = new List<Action<SQLitePCL.sqlite3_stmt, int>>();
        Days(predicates, binds, "return_document", filter.Range);
        ReturnDimensions(predicates, binds, filter);
        var statement = PrepareForRead(connection.Handle, Compose(
            "SELECT coalesce(sum(total_e4), 0) FROM return_document",
            predicates, ";"));
        try
        {
            Bind(statement, binds);
            return Step(statement, connection.Handle)
                ? raw.sqlite3_column_int64(statement, 0)
                : 0;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Payments are joined to their sale so the sale predicates apply. Each method name gets one
    /// row with its payment count and summed amount, ordered by amount descending and then by name,
    /// so methods with equal amounts list alphabetically.
    /// </summary>
    private IReadOnlyList<PaymentMethodTotal> ReadMethods(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        var predicates = new List<string>();
        var binds = new List<Action<SQLitePCL.sqlite3_stmt, int>>();
        FinalisedDays(predicates, binds, filter.Range);
        SaleDimensions(predicates, binds, filter);
        return CatalogRead.Many(connection,
            Compose(
                "SELECT payment.method_name, count(*), coalesce(sum(payment.amount_e4), 0)\n" +
                "FROM payment\n" +
                "JOIN sale ON sale.uid = payment.sale_uid",
                predicates,
                "GROUP BY payment.method_name\n" +
                "ORDER BY 3 DESC, 1;"),
            statement => Bind(statement, binds),
            statement => new PaymentMethodTotal(
                raw.sqlite3_column_text(statement, 0).utf8_to_string(),
                raw.sqlite3_column_int(statement, 1),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency)));
    }

    // The products page: sale lines grouped per product name and reported
    // unit, net of the returned quantity and net, with the folded cost where
    // it is complete and the name belongs to one product only.
    private ProductRead ReadProducts(
        DatastoreConnection connection,
        ReportFilter filter,
        int limit,
        bool includeCost)
    {
        // These fragments for sale_line appear in both the select list and the GROUP BY, so rows
        // split per reported unit code, unit places, unit factor and own unit factor.
        var ownUnitCode = PackLineReads.ReportedUnitCode("sale_line");
        var ownUnitPlaces = PackLineReads.ReportedUnitPlaces("sale_line");
        var ownUnitFactor = PackLineReads.OwnUnitFactor("sale_line");
        // Leads with product_uid and groups by it, so each row belongs to exactly one product;
        // every later column sits one place to the right of withoutCost, which nameColumn accounts
        // for.
        var withCost =
            $"SELECT sale_line.product_uid,\n" +
            $"       sale_line.product_name,\n" +
            $"       {ownUnitCode},\n" +
            $"       {ownUnitPlaces},\n" +
            $"       coalesce(sum(sale_line.qty_e6), 0),\n" +
            $"       coalesce(sum(sale_line.net_e4 + sale_line.discount_e4), 0),\n" +
            $"       sale_line.unit_factor,\n" +
            $"       coalesce({ownUnitFactor}, 1)\n" +
            "FROM sale_line\n" +
            "JOIN sale ON sale.uid = sale_line.sale_uid";
        // Without product_uid in the grouping, different products sharing a name and unit shape
        // merge into one row.
        var withoutCost =
            $"SELECT sale_line.product_name,\n" +
            $"       {ownUnitCode},\n" +
            $"       {ownUnitPlaces},\n" +
            $"       coalesce(sum(sale_line.qty_e6), 0),\n" +
            $"       coalesce(sum(sale_line.net_e4 + sale_line.discount_e4), 0),\n" +
            $"       sale_line.unit_factor,\n" +
            $"       coalesce({ownUnitFactor}, 1)\n" +
            "FROM sale_line\n" +
            "JOIN sale ON sale.uid = sale_line.sale_uid";
        // Both group tails end in LIMIT; the numbered placeholder is appended when the SQL is
        // composed.
        var group =
            $"GROUP BY sale_line.product_uid, sale_line.product_name, {ownUnitCode},\n" +
            $"         {ownUnitPlaces}, sale_line.unit_factor, coalesce({ownUnitFactor}, 1)\n" +
            "LIMIT";
        var withoutCostGroup =
            $"GROUP BY sale_line.product_name, {ownUnitCode},\n" +
            $"         {ownUnitPlaces}, sale_line.unit_factor, coalesce({ownUnitFactor}, 1)\n" +
            "LIMIT";
        var predicates = new List<string>();
        var binds = new List<Action<SQLitePCL.sqlite3_stmt, int>>();
        FinalisedDays(predicates, binds, filter.Range);
        SaleDimensions(predicates, binds, filter);
        // One row past the ceiling marks the page as truncated.
        const int Ceiling = 2000;
        // Compose numbers the predicates ?1..?n, so the limit takes ?n+1. Its bind is added last
        // so Bind passes it that same index. A predicate appended after this point would shift the
        // numbering out of step.
        var limitIndex = binds.Count + 1;
        // Binds 2001, one row past the ceiling, which is what lets truncation be detected.
        binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, Ceiling + 1));
        var sql = Compose(
            includeCost ? withCost : withoutCost,
            predicates,
            $"{(includeCost ? group : withoutCostGroup)} ?{limitIndex};");
        // With cost the name is column 1, behind the product uid; without cost it is column 0.
        var nameColumn = includeCost ? 1 : 0;
        var rows = CatalogRead.Many(connection,
            sql,
            statement => Bind(statement, binds),
            statement =>
            {
                // reportedName holds column nameColumn + 1, the reported unit code, which becomes
                // the unit's name, with places at +2. The quantity at +3 goes through InOwnUnit
                // with the unit factor (+5) and own factor (+6). The net at +4 stays in e4 units.
                // Without cost the product uid is Guid.Empty.
                var reportedName = raw.sqlite3_column_text(statement, nameColumn + 1).utf8_to_string();
                return (
                    includeCost
                        ? Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0))
                        : Guid.Empty,
                    raw.sqlite3_column_text(statement, nameColumn).utf8_to_string(),
                    Unit.CreateBase(reportedName, raw.sqlite3_column_int(statement, nameColumn + 2)),
                    PackLineReads.InOwnUnit(
                        raw.sqlite3_column_int64(statement, nameColumn + 3),
                        raw.sqlite3_column_int64(statement, nameColumn + 5),
                        raw.sqlite3_column_int64(statement, nameColumn + 6)),
                    raw.sqlite3_column_int64(statement, nameColumn + 4));
            });
        // Set only when the extra 2001st row came back.
        var truncated = rows.Count > Ceiling;
        // ReadProductCosts also stops one row past the ceiling, so costed.Count > Ceiling signals
        // that some products have no cost row.
        var costs = includeCost
            ? ReadProductCosts(connection, filter, ceiling: Ceiling)
            : new Dictionary<Guid, FoldedCost>();
        // Taken before return costs merge in, so it holds only products that have a sale cost row.
        var costed = costs.Keys.ToHashSet();
        var returned = ReadReturnedProducts(connection, filter);
        // The return movements' cost effects net into each product's folded cost.
        if (includeCost)
        {
            foreach (var (productUid, returnCost) in ReadReturnedProductCosts(connection, filter))
            {
                // A product with no sale cost row starts from the default FoldedCost (0, 0, 0), so
                // its return movements alone decide whether its cost is complete.
                costs[productUid] = costs.GetValueOrDefault(productUid).Add(returnCost);
            }
        }

        // Ordinal keys: names differing only by case stay separate rows.
        var byName = new Dictionary<string, (Unit Unit, long Movements, Money Net, FoldedCost Cost)>(
            StringComparer.Ordinal);
        // Records the names each product uid was sold under; the ambiguity check below uses it.
        var nameIds = new Dictionary<Guid, HashSet<string>>();
        // Product uids whose cost has already been taken. A product spread over several rows
        // (several units or names) adds its cost only with its first row, so the cost is not
        // counted twice.
        var multiForm = new HashSet<Guid>();
        // Take drops the extra row read only to detect truncation.
        foreach (var (productUid, name, unit, quantity, net) in rows.Take(Ceiling))
        {
            var productCost = new FoldedCost();
            if (includeCost)
            {
                if (!nameIds.TryGetValue(productUid, out var names))
                {
                    names = new HashSet<string>(StringComparer.Ordinal);
                    nameIds[productUid] = names;
                }

                names.Add(name);
                if (multiForm.Add(productUid))
                {
                    // If the cost read hit its ceiling and this product has no cost row, one
                    // movement with zero folded makes it incomplete, so CostOf reports nothing
                    // rather than zero. Otherwise a missing entry is the default (0, 0, 0), which
                    // counts as complete with zero effect.
                    productCost = costed.Count > Ceiling && !costed.Contains(productUid)
                        ? new FoldedCost(0, 1, 0)
                        : costs.GetValueOrDefault(productUid);
                }
            }

            // The first row for a name fixes its unit; later rows under that name add their
            // quantity, net and cost to it.
            if (byName.TryGetValue(name, out var current))
            {
                byName[name] = (current.Unit, current.Movements + quantity, current.Net + Money.FromScaledUnits(net, currency),
                    current.Cost.Add(productCost));
            }
            else
            {
                byName[name] = (unit, quantity, Money.FromScaledUnits(net, currency), productCost);
            }
        }

        // Returns net only into names already present on the sales side; a returned name with no
        // sale rows in range is dropped. checked makes the quantity subtraction throw
        // OverflowException instead of wrapping.
        foreach (var (name, (movements, net)) in returned)
        {
            if (byName.TryGetValue(name, out var current))
            {
                byName[name] = (
                    current.Unit,
                    checked(current.Movements - movements),
                    current.Net - Money.FromScaledUnits(net, currency),
                    current.Cost);
            }
        }

        // Each name of a product sold under more than one name is ambiguous. Such names report no
        // cost, because the product's whole cost sits with its first row's name.
        var ambiguous = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (_, ids) in nameIds)
        {
            if (ids.Count > 1)
            {
                ambiguous.UnionWith(ids);
            }
        }

        // Names are ranked by net descending, ties are broken by ordinal name, and the list is cut
        // to limit. Cost shows only when requested, unambiguous and complete.
        var products = byName
            .OrderByDescending(each => each.Value.Net.ScaledUnits)
            .ThenBy(each => each.Key, StringComparer.Ordinal)
            .Take(limit)
            .Select(each => new ProductSaleTotal(
                each.Key,
                Quantity.FromScaledUnits(each.Value.Movements, each.Value.Unit),
                each.Value.Net,
                CostOf(each.Value.Cost, includeCost && !ambiguous.Contains(each.Key))))
            .ToList();
        // The page counts as truncated when the SQL ceiling was hit or when there are more names
        // than the limit.
        var page = truncated || byName.Count > limit;
        if (!includeCost)
        {
            // Without cost, no period or uncosted queries run; status is Withheld and both counts
            // are zero.
            return new ProductRead(products, null, CostAvailability.Withheld, 0, 0, page);
        }

        // A null period cost (any unfolded sale movement) gives NotProjected; otherwise Projected.
        var (cost, unfoldedDays) = PeriodCost(connection, filter);
        return new ProductRead(
            products,
            cost,
            cost is null ? CostAvailability.NotProjected : CostAvailability.Projected,
            unfoldedDays,
            UncostedMovements(connection, filter),
            page);
    }

    // Returned quantity and net per product name over the live return
    // documents in the range, grouped by reported unit as the sale rows above.
    private static Dictionary<string, (long Movements, long Net)> ReadReturnedProducts(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        // The same fragments for return_line, so returned rows split by unit shape the same way
        // the sale rows do.
        var ownUnitCode = PackLineReads.ReportedUnitCode("return_line");
        var ownUnitPlaces = PackLineReads.ReportedUnitPlaces("return_line");
        var ownUnitFactor = PackLineReads.OwnUnitFactor("return_line");
        // The returned net is sum(net_e4) alone, while the sale rows add discount_e4 to net_e4.
        var sql =
            $"SELECT return_line.product_name,\n" +
            $"       {ownUnitCode},\n" +
            $"       {ownUnitPlaces},\n" +
            $"       coalesce(sum(return_line.qty_e6), 0),\n" +
            $"       coalesce(sum(return_line.net_e4), 0),\n" +
            $"       return_line.unit_factor,\n" +
            $"       coalesce({ownUnitFactor}, 1)\n" +
            "FROM return_line\n" +
            "JOIN return_document ON return_document.uid = return_line.return_uid";
        var group =
            $"GROUP BY return_line.product_name, {ownUnitCode}, {ownUnitPlaces}, return_line.unit_factor, coalesce({ownUnitFactor}, 1);";
        var predicates = new List<string>();
        var binds = new List<Action<SQLitePCL.sqlite3_stmt, int>>();
        Days(predicates, binds, "return_document", filter.Range);
        ReturnDimensions(predicates, binds, filter);
        var result = new Dictionary<string, (long Movements, long Net)>(StringComparer.Ordinal);
        foreach (var (name, quantity, net) in CatalogRead.Many(connection,
                Compose(sql, predicates, group),
                statement => Bind(statement, binds),
                statement => (
                    raw.sqlite3_column_text(statement, 0).utf8_to_string(),
                    PackLineReads.InOwnUnit(
                        raw.sqlite3_column_int64(statement, 3),
                        raw.sqlite3_column_int64(statement, 5),
                        raw.sqlite3_column_int64(statement, 6)),
                    raw.sqlite3_column_int64(statement, 4))))
        {
            // Rows of one name under different unit shapes collapse into one entry. checked makes
            // both tuple sums throw OverflowException on overflow.
            result[name] = result.TryGetValue(name, out var current)
                ? checked((current.Movements + quantity, current.Net + net))
                : (quantity, net);
        }

        return result;
    }

    // The return movements' folded cost effect per product, over the live
    // return documents in the range.
    private static Dictionary<Guid, FoldedCost> ReadReturnedProductCosts(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        var predicates = new List<string>();
        var binds = new List<Action<SQLitePCL.sqlite3_stmt, int>>();
        Days(predicates, binds, "return_document", filter.Range);
        ReturnDimensions(predicates, binds, filter);
        // Distinct pairs of return document and product keep a product with several lines on one
        // return from joining its movements once per line. Compose numbers the predicates inside
        // this subquery, and the outer query adds no placeholders, so the binds apply unchanged.
        var source = Compose(
            "SELECT DISTINCT return_document.uid AS return_uid, return_line.product_uid AS product_uid\n" +
            "FROM return_line\n" +
            "JOIN return_document ON return_document.uid = return_line.return_uid",
            predicates,
            string.Empty);
        const string fold =
            FoldedMovementCost;
        // Return movements are stock_ledger rows with reason 3 sourced from that return for that
        // product. count(*) against count(f.effect_e4) gives movement and folded counts, as on the
        // sale side.
        var sql =
            $"SELECT g.product_uid,\n" +
            $"       coalesce(sum(f.effect_e4), 0),\n" +
            $"       count(*),\n" +
            $"       count(f.effect_e4)\n" +
            "FROM (" + source + ") AS g\n" +
            "JOIN stock_ledger AS m\n" +
            "  ON m.source_uid = g.return_uid\n" +
            " AND m.product_uid = g.product_uid\n" +
            " AND m.reason = 3\n" +
            "LEFT JOIN " + fold + " AS f ON f.movement_uid = m.uid\n" +
            "GROUP BY g.product_uid;";
        var result = new Dictionary<Guid, FoldedCost>();
        foreach (var (productUid, cost) in CatalogRead.Many(connection,
                     sql,
                     statement => Bind(statement, binds),
                     statement => (
                         Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                         ReadFoldedCost(statement))))
        {
            result[productUid] = cost;
        }

        return result;
    }

    // The movements the newest finalised fold generation of each day in the
    // range left uncosted. Unfolded days count zero here and surface as
    // ProductRead.UnfoldedDays instead.
    internal static int UncostedMovements(
        DatastoreConnection connection,
        ReportFilter filter)
        => CatalogRead.Many(connection,
            UncostedMovementsSql,
            statement =>
            {
                // Only the day range is bound; the location, register, cashier, customer and
                // product filters do not narrow this count.
                raw.sqlite3_bind_int(statement, 1, filter.Range.From.DayNumber);
                raw.sqlite3_bind_int(statement, 2, filter.Range.To.DayNumber);
            },
            statement => raw.sqlite3_column_int(statement, 0)).FirstOrDefault(0);

    /// <summary>
    /// The summed effect is negated into money: an effect of -12500 e4 units gives a cost of 12500
    /// scaled units. A cost that is unattributable or has any unfolded movement returns null rather
    /// than a partial figure.
    /// </summary>
    private Money? CostOf(FoldedCost cost, bool attributable)
        => attributable && cost.Complete
            ? Money.FromScaledUnits(-cost.Effect, currency)
            : null;

    // The sale movements' folded cost effect per product, at most one row
    // past the ceiling.
    private static Dictionary<Guid, FoldedCost> ReadProductCosts(
        DatastoreConnection connection,
        ReportFilter filter,
        int ceiling)
    {
        var predicates = new List<string>();
        var binds = new List<Action<SQLitePCL.sqlite3_stmt, int>>();
        FinalisedDays(predicates, binds, filter.Range);
        SaleDimensions(predicates, binds, filter);
        // The same pattern as the products page: the limit placeholder follows the predicates and
        // binds to ceiling + 1.
        var limitIndex = binds.Count + 1;
        binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, ceiling + 1));
        var sql = Compose(
            ProductCostSql,
            predicates,
            $"GROUP BY m.product_uid LIMIT ?{limitIndex};");
        var result = new Dictionary<Guid, FoldedCost>();
        foreach (var (productUid, cost) in CatalogRead.Many(connection,
            sql,
            statement => Bind(statement, binds),
            statement => (
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                ReadFoldedCost(statement))))
        {
            result[productUid] = cost;
        }

        return result;
    }

    // The period fold in read units, with the count of sale days holding an
    // uncosted movement.
    private (Money? Cost, int UnfoldedDays) PeriodCost(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        var predicates = new List<string>();
        var binds = new List<Action<SQLitePCL.sqlite3_stmt, int>>();
        FinalisedDays(predicates, binds, filter.Range);
        SaleDimensions(predicates, binds, filter);
        // The aggregate always yields one row. FirstOrDefault's fallback would be FoldedCost (0,
        // 0, 0) with zero days, which CostOf treats as a complete zero cost.
        var row = CatalogRead.Many(connection, Compose(PeriodCostSql, predicates, ";"),
            statement => Bind(statement, binds),
            statement => (ReadFoldedCost(statement),
                raw.sqlite3_column_int(statement, 4))).FirstOrDefault();
        // The period total is never ambiguous, so attribution is passed as true and only
        // completeness decides null.
        return (CostOf(row.Item1, true), row.Item2);
    }

    /// <summary>
    /// Product, return and period queries all place effect, movement count and folded count in
    /// columns 1 to 3, so this reader serves every one of them.
    /// </summary>
    private static FoldedCost ReadFoldedCost(sqlite3_stmt statement)
        => new(raw.sqlite3_column_int64(statement, 1),
            raw.sqlite3_column_int(statement, 2),
            raw.sqlite3_column_int(statement, 3));

    /// <summary>
    /// Predicates ["sale.status = ", "NOT EXISTS (... AND 1 = )"] become "sale.status = ?1 AND NOT
    /// EXISTS (... AND 1 = ?2)". Every predicate must take exactly one placeholder, and it must end
    /// either where the value goes or with the parenthesis just after it.
    /// </summary>
    private static string Compose(string select, List<string> predicates, string tail)
    {
        if (predicates.Count == 0)
        {
            // With no predicates there is no WHERE; the tail follows the select directly.
            return $"{select} {tail}";
        }

        // Each predicate takes its positional placeholder at its end, or just
        // inside its closing parenthesis.
        var numbered = new string[predicates.Count];
        for (var index = 0; index < predicates.Count; index++)
        {
            var predicate = predicates[index];
            var placeholder = $"?{index + 1}";
            numbered[index] = predicate.EndsWith(')')
                ? predicate[..^1] + placeholder + ")"
                : predicate + placeholder;
        }

        return $"{select} WHERE {string.Join(" AND ", numbered)} {tail}";
    }

    /// <summary>
    /// The bind at list position i gets parameter index i + 1, matching Compose's numbering.
    /// </summary>
    private static void Bind(
        sqlite3_stmt statement,
        List<Action<sqlite3_stmt, int>> binds)
    {
        for (var index = 0; index < binds.Count; index++)
        {
            binds[index](statement, index + 1);
        }
    }

    /// <summary>
    /// Sale predicates start in this order: status ?1, void exclusion ?2, first day ?3, last day
    /// ?4. Any dimension filters follow from ?5.
    /// </summary>
    private static void FinalisedDays(
        List<string> predicates,
        List<Action<SQLitePCL.sqlite3_stmt, int>> binds,
        ReportRange range)
    {
        predicates.Add("sale.status = ");
        binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, Finalised));
        // A sale with a void record is left out.
        predicates.Add("NOT EXISTS (SELECT 1 FROM void_record vr WHERE vr.sale_uid = sale.uid AND 1 = )");
        // The void term has no value of its own; "1 = ?n" bound to 1 keeps it true while giving it
        // the one placeholder every predicate needs.
        binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, 1));
        Days(predicates, binds, "sale", range);
    }

    // Business-day bounds on the named table; a return document must also be
    // live.
    private static void Days(
        List<string> predicates,
        List<Action<SQLitePCL.sqlite3_stmt, int>> binds,
        string table,
        ReportRange range)
    {
        // Both bounds are inclusive day numbers, so a From equal to To covers one business day.
        predicates.Add($"{table}.business_day >= ");
        binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, range.From.DayNumber));
        predicates.Add($"{table}.business_day <= ");
        binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, range.To.DayNumber));
        // Only the table name "return_document" or "rd" adds the liveness term; sale ranges get
        // the two day bounds alone.
        if (table is "return_document" or "rd")
        {
            var standing = ReturnStanding.Live($"{table}.uid");
            // The same "1 = ?n" device as the void term, appended so the placeholder lands at the
            // end of the liveness expression.
            predicates.Add(standing + " AND 1 = ");
            binds.Add((statement, index) => raw.sqlite3_bind_int(statement, index, 1));
        }
    }

    // Header-level report dimensions: each optional filter narrows the
    // finalised base above; the product term is an EXISTS over the sale's
    // lines.
    private static void SaleDimensions(
        List<string> predicates,
        List<Action<SQLitePCL.sqlite3_stmt, int>> binds,
        ReportFilter filter)
    {
        // Each filter that is present adds one predicate and one bind, in this fixed order, so
        // placeholder numbers depend on which filters are set. With only a cashier set,
        // sale.user_uid takes ?5 after the four finalised-day terms.
        if (filter.LocationUid is { } location)
        {
            predicates.Add("sale.location_uid = ");
            binds.Add((statement, index)
                => SecurityRowStamp.BindUid(statement, index, location));
        }

        if (filter.RegisterUid is { } register)
        {
            predicates.Add("sale.register_uid = ");
            binds.Add((statement, index)
                => SecurityRowStamp.BindUid(statement, index, register));
        }

        if (filter.CashierUid is { } cashier)
        {
            predicates.Add("sale.user_uid = ");
            binds.Add((statement, index)
                => SecurityRowStamp.BindUid(statement, index, cashier));
        }

        if (filter.CustomerUid is { } customer)
        {
            predicates.Add("sale.customer_uid = ");
            binds.Add((statement, index)
                => SecurityRowStamp.BindUid(statement, index, customer));
        }

        if (filter.ProductUid is { } product)
        {
            // The placeholder goes just inside the closing parenthesis; this keeps sales with at
            // least one line of the product, and their whole totals count.
            predicates.Add(
                "EXISTS (SELECT 1 FROM sale_line l WHERE l.sale_uid = sale.uid AND l.product_uid = )");
            binds.Add((statement, index)
                => SecurityRowStamp.BindUid(statement, index, product));
        }
    }

    // The return-document counterpart of the dimensions above.
    private static void ReturnDimensions(
        List<string> predicates,
        List<Action<SQLitePCL.sqlite3_stmt, int>> binds,
        ReportFilter filter)
    {
        // After Days' three return terms (first day, last day, liveness), the first filter present
        // takes ?4.
        if (filter.LocationUid is { } location)
        {
            predicates.Add("return_document.location_uid = ");
            binds.Add((statement, index)
                => SecurityRowStamp.BindUid(statement, index, location));
        }

        if (filter.RegisterUid is { } register)
        {
            predicates.Add("return_document.register_uid = ");
            binds.Add((statement, index)
                => SecurityRowStamp.BindUid(statement, index, register));
        }

        if (filter.CashierUid is { } cashier)
        {
            predicates.Add("return_document.user_uid = ");
            binds.Add((statement, index)
                => SecurityRowStamp.BindUid(statement, index, cashier));
        }

        if (filter.CustomerUid is { } customer)
        {
            predicates.Add("return_document.customer_uid = ");
            binds.Add((statement, index)
                => SecurityRowStamp.BindUid(statement, index, customer));
        }

        if (filter.ProductUid is { } product)
        {
            predicates.Add(
                "EXISTS (SELECT 1 FROM return_line rl WHERE rl.return_uid = return_document.uid AND rl.product_uid = )");
            binds.Add((statement, index)
                => SecurityRowStamp.BindUid(statement, index, product));
        }
    }

    /// <summary>
    /// Effect is the summed e4 cost effect, Movements all movements and Folded those with an
    /// effect. The default (0, 0, 0) counts as complete with zero effect. Add sums each field:
    /// (-500, 3, 3) plus (200, 1, 0) gives (-300, 4, 3), which is incomplete.
    /// </summary>
    private readonly record struct FoldedCost(long Effect, int Movements, int Folded)
    {
        internal bool Complete => Movements == Folded;

        internal FoldedCost Add(FoldedCost other) => new(
            Effect + other.Effect,
            Movements + other.Movements,
            Folded + other.Folded);
    }

    /// <summary>
    /// Carries the products page and the cost fields from ReadProducts into the summary Read
    /// builds.
    /// </summary>
    private readonly record struct ProductRead(
        IReadOnlyList<ProductSaleTotal> Products,
        Money? Cost,
        CostAvailability Status,
        int UnfoldedDays,
        int UncostedMovements,
        bool Truncated);
}
