using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>What the dashboard shows about sales, gathered in one place so the counts and the screen can't say different things.</summary>
public sealed record ProductsDashboardSales(
    TalroVia.Application.Reporting.ReportRange Range,
    int SoldCount,
    IReadOnlyList<BestSeller> Leaders,
    IReadOnlyDictionary<Guid, BestSellerProfit>? Profit);

/// <summary>
/// What the dashboard reads. The money it shows is in the shop's currency, which lets it include held
/// stock that carries no cost figure: zero units at any cost is zero.
/// </summary>
public sealed record ProductsDashboardResult(
    ProductsDashboardCounts Counts,
    Money? TiedUp,
    ProductsDashboardSales Sales,
    DateOnly? WindowStart);

/// <summary>What the dashboard computes from gathered reads. Pure: the query decides what to read, this says what it means.</summary>
public static class ProductsDashboardComputation
{
    /// <summary>How many best sellers the dashboard shows.</summary>
    public const int LeaderCount = 7;

    /// <summary>
    /// Active best sellers, most taken first; ties broken by name, then uid, so the order never moves
    /// between runs.
    /// </summary>
    public static IReadOnlyList<ProductSold> Ranked(IReadOnlyList<ProductSold> sold, ProductListSnapshot catalogue)
    {
        ArgumentNullException.ThrowIfNull(sold);
        ArgumentNullException.ThrowIfNull(catalogue);

        // ToDictionary throws if the catalogue holds the same uid twice.
        var products = catalogue.Products.ToDictionary(product => product.Uid);

        IReadOnlyList<ProductSold> ranked =
        [
            .. sold
                .Where(row => products.TryGetValue(row.ProductUid, out var product) && product.State == ProductState.Active)
                .OrderByDescending(row => row.Sales.ScaledUnits)
                .ThenBy(row => products[row.ProductUid].Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.ProductUid)
        ];

        return ranked;
    }

    /// <summary>
    /// Takes each credit off the product it was for: units, sales, and what it taxed. Pure — the caller
    /// says who it refunds, and this only removes it from what stayed sold.
    /// </summary>
    public static IReadOnlyList<ProductSold> NetOfReturns(
        IReadOnlyList<ProductSold> sold,
        IReadOnlyList<ProductReturned> returned)
    {
        ArgumentNullException.ThrowIfNull(sold);
        ArgumentNullException.ThrowIfNull(returned);

        if (returned.Count == 0)
        {
            // The same list instance goes back when there is nothing to net.
            return sold;
        }

        // A product with no credit gets an empty group and passes through unchanged. Credits for
        // products absent from sold are ignored.
        var back = returned.ToLookup(row => row.ProductUid);

        IReadOnlyList<ProductSold> net =
        [
            .. sold.Select(row =>
            {
                var quantity = row.QuantityScaled;
                var sales = row.Sales;
                var taxable = row.Taxable;
                foreach (var refund in back[row.ProductUid])
                {
                    // checked makes the unit count throw OverflowException rather than wrap if
                    // credits push it past the range of its type. It may still go below zero when
                    // more came back than was sold.
                    quantity = checked(quantity - refund.QuantityScaled);
                    sales -= refund.Sales;
                    taxable -= refund.Taxable;
                }
                return row with { QuantityScaled = quantity, Sales = sales, Taxable = taxable };
            })
        ];

        return net;
    }

    /// <summary>
    /// Takes each product's refunded cost off what it cost to sell. A credit for a product with no cost
    /// entry becomes a negative cost of its own.
    ///
    /// A product whose sales have no complete cost figure stays incomplete even when a credit sits on
    /// it: the net of a refund against a cost that is not there is not a cost either.
    /// </summary>
    public static IReadOnlyList<ProductSoldCost> NetCostOfReturns(
        IReadOnlyList<ProductSoldCost> costs,
        IReadOnlyList<ProductReturnedCost> credits)
    {
        ArgumentNullException.ThrowIfNull(costs);
        ArgumentNullException.ThrowIfNull(credits);

        if (credits.Count == 0)
        {
            // The same list instance goes back when there are no credits.
            return costs;
        }

        // ToDictionary throws if two cost rows share a product uid.
        var net = costs.ToDictionary(cost => cost.ProductUid);

        foreach (var credit in credits)
        {
            // Writing back into the dictionary lets several credits for one product add up. Each
            // credit is taken off the previous net, and the result is complete only while every
            // step was. For example, a cost of 100 with credits of 10 and 5 ends at 85.
            net[credit.ProductUid] = net.TryGetValue(credit.ProductUid, out var cost)
                ? new ProductSoldCost(credit.ProductUid, cost.Cost - credit.Credit, cost.Complete && credit.Complete)
                : new ProductSoldCost(
                    credit.ProductUid,
                    Money.Zero(credit.Credit.Currency) - credit.Credit,
                    credit.Complete);
        }

        // A fresh collection, so what leaves here is the count as of this call, not as of whenever someone
        // reads it.
        return [.. net.Values];
    }

    /// <summary>
    /// One number per uid, highest figure first — equal figures share a number, and the next distinct
    /// figure takes its position.
    /// </summary>
    public static IReadOnlyDictionary<Guid, int> Ranks(IEnumerable<(Guid Uid, long Figure)> figures)
    {
        ArgumentNullException.ThrowIfNull(figures);

        // A sorted copy, so equal figures sit next to each other.
        var ordered = figures.OrderByDescending(item => item.Figure).ToList();

        var ranks = new Dictionary<Guid, int>(ordered.Count);

        for (var position = 0; position < ordered.Count; position++)
        {
            // Equal figures take the rank of the row above them. For figures 90, 70, 70 and 50 the
            // ranks are 1, 2, 2 and 4.
            var tiesAbove = position > 0 && ordered[position].Figure == ordered[position - 1].Figure;
            ranks[ordered[position].Uid] = tiesAbove ? ranks[ordered[position - 1].Uid] : position + 1;
        }

        return ranks;
    }

    /// <summary>Builds the worklist counts the dashboard shows, plus the size of the catalogue.</summary>
    public static ProductsDashboardCounts Counts(
        ProductListSnapshot catalogue,
        IReadOnlyList<ProductListRow> rows)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(rows);

        var counted = ProductListComputation.Count(rows, catalogue);

        return new ProductsDashboardCounts(counted.All, counted.NotSold, counted.Incomplete, counted.NoBarcode, counted.NoCategory, catalogue.Products.Count);
    }

    /// <summary>What is tied up in stock of products that have not sold. Units with no cost count nothing.</summary>
    public static Money TiedUp(ProductListSnapshot catalogue, IReadOnlyList<ProductListRow> rows, IReadOnlyList<ProductHeld> held, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(held);

        // A set, so each held row checks membership in constant time.
        var notSold = rows.Where(row => ProductListComputation.IsIn(row, ProductWorklist.NotSold, catalogue)).Select(row => row.ProductUid).ToHashSet();

        var total = Money.Zero(currency);

        foreach (var item in held)
        {
            // Only a held quantity above zero is valued. Zero or negative stock adds nothing,
            // whatever its value figure says.
            if (notSold.Contains(item.ProductUid) && item.QuantityScaled > 0)
            {
                total += Money.FromScaledUnits(item.ValueScaled, currency);
            }
        }

        return total;
    }

    /// <summary>The best sellers of the range, with their ranks, daily sales and, when asked for, their profit.</summary>
    public static ProductsDashboardSales Sales(ProductsDashboardRead read, TalroVia.Application.Reporting.ReportRange range, bool withProfit)
    {
        ArgumentNullException.ThrowIfNull(read);

        var ranked = Ranked(read.Sold, read.Catalogue);
        var products = read.Catalogue.Products.ToDictionary(product => product.Uid);
        var currency = read.Currency;

        // Unit and sales ranks are worked out over every ranked row, before the top LeaderCount
        // are taken.
        var byUnits = Ranks(ranked.Select(row => (row.ProductUid, row.QuantityScaled)));
        var bySales = Ranks(ranked.Select(row => (row.ProductUid, row.Sales.ScaledUnits)));

        var days = read.Days.ToLookup(day => day.ProductUid);

        // A day with no sales shows zero.
        var leaders = ranked.Take(LeaderCount).Select(row =>
        {
            var product = products[row.ProductUid];

            // ToDictionary throws if one product has two day rows for the same date.
            var daily = days[row.ProductUid].ToDictionary(day => day.Day, day => day.Sales);
            IReadOnlyList<Money> spokes =
            [
                .. Enumerable.Range(0, range.Days)
                    .Select(offset => daily.TryGetValue(range.From.AddDays(offset), out var value) ? value : Money.Zero(currency))
            ];

            return new BestSeller(
                row.ProductUid,
                // A variant is named as the product list names it: its parent, then its option words.
                product.ParentUid is { } parentUid && products.TryGetValue(parentUid, out var parent) ? parent.Name : product.Name,
                string.Join(' ', product.OptionWords ?? []),
                product.IsIncomplete,
                Quantity.FromScaledUnits(row.QuantityScaled, UnitOf(row, product)),
                byUnits[row.ProductUid],
                row.Sales,
                bySales[row.ProductUid],
                spokes);
        }).ToArray();

        return new ProductsDashboardSales(
            range,
            ranked.Count,
            leaders,
            withProfit ? Profit(read, ranked, leaders, currency) : null);
    }

    /// <summary>
    /// Profit is gross — what was taxed less what it cost, and no overheads. A sale whose cost is not
    /// complete has no profit to show; a sale with no cost entry counts as costing nothing.
    /// </summary>
    private static Dictionary<Guid, BestSellerProfit> Profit(ProductsDashboardRead read, IReadOnlyList<ProductSold> ranked, IReadOnlyList<BestSeller> leaders, Currency currency)
    {
        var costs = read.Costs.ToDictionary(cost => cost.ProductUid);

        var profits = new Dictionary<Guid, Money?>();
        foreach (var row in ranked)
        {
            // A product with no cost row counts as complete at zero cost, so its profit is the
            // whole taxed amount.
            var cost = costs.TryGetValue(row.ProductUid, out var entry) ? entry : new ProductSoldCost(row.ProductUid, Money.Zero(currency), Complete: true);
            profits[row.ProductUid] = cost.Complete ? row.Taxable - cost.Cost : null;
        }

        // Only products with a profit are ranked; the others get no rank.
        var ranks = Ranks(profits.Where(item => item.Value is not null).Select(item => (item.Key, item.Value!.Value.ScaledUnits)));

        // Every leader was taken from ranked, so profits always holds its uid. A leader whose
        // profit is null gets a null rank.
        return leaders.ToDictionary(leader => leader.ProductUid, leader => new BestSellerProfit(profits[leader.ProductUid], ranks.TryGetValue(leader.ProductUid, out var rank) ? rank : null));
    }

    /// <summary>The sold row's unit when its name is there, the product's unit code otherwise.</summary>
    private static Unit UnitOf(ProductSold row, ProductListFacts product)
    {
        // A blank or whitespace-only unit name falls back to the product's unit code. The row's
        // precision is kept either way.
        var name = string.IsNullOrWhiteSpace(row.UnitName) ? product.UnitCode : row.UnitName;
        return Unit.CreateBase(name, row.UnitPrecision);
    }
}
