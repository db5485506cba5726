using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Catalog;

/// <summary>The chart's window, <b>To</b> inclusive.</summary>
public sealed record ProductHistoryRequest(Guid ProductUid, DateOnly From, DateOnly To);

/// <summary>The chart's totals, and the cost profit and its margin beside them, withheld without PRODUCT_VIEW_COST.</summary>
public sealed record ProductPerformance(decimal UnitsSold, Money Revenue, Money? Profit, decimal? Margin, DateTimeOffset? LastSold);

/// <summary>The totals, the price changes in the window, the latest edit, and whether the cost figures were shown.</summary>
public sealed record ProductHistory(ProductPerformance Performance, IReadOnlyList<ProductPriceChange> PriceChanges, ProductPriceChange? LastEdited, bool ShowsCost);

/// <summary>
/// Assembles a product's sales performance and price-change history over a window; the source only yields raw sale lines and audit rows.
/// The window's dates are turned into instants by the injected <b>startOfDay</b>, never a clock default.
/// </summary>
public sealed class ViewProductHistoryOperation : GuardedOperation<ProductHistoryRequest, ProductHistory>
{
    /// <summary>One audit key per price field, in display order, Price before Cost before Minimum before Mrp.</summary>
    private static readonly (ProductPriceField Field, string Key)[] Fields =
    {
        (ProductPriceField.Price, "price_e4"),
        (ProductPriceField.Cost, "cost_e4"),
        (ProductPriceField.Minimum, "min_price_e4"),
        (ProductPriceField.Mrp, "mrp_e4"),
    };

    private readonly IProductHistorySource source;
    private readonly IStockLedgerQuery ledger;
    private readonly IStockNameDirectory names;
    private readonly Func<DateOnly, DateTimeOffset> startOfDay;

    /// <summary>Creates the operation over the history source, the stock ledger and the name directory.</summary>
    public ViewProductHistoryOperation(
        IProductHistorySource source,
        IStockLedgerQuery ledger,
        IStockNameDirectory names,
        Func<DateOnly, DateTimeOffset> startOfDay,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(startOfDay);
        this.source = source;
        this.ledger = ledger;
        this.names = names;
        this.startOfDay = startOfDay;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    /// <inheritdoc />
    protected override Task<ProductHistory> ExecuteAsync(UserActor actor, ProductHistoryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // Without PRODUCT_VIEW_COST every figure that reads cost is withheld.
        var withCost = actor.Permissions.Has(Permissions.ProductViewCost);
        var currency = this.source.Currency;

        var lines = this.source.SaleLines(request.ProductUid, request.From, request.To);
        long unitsScaled = 0, netScaled = 0, grossScaled = 0;
        foreach (var line in lines)
        {
            // All three totals are summed with checked arithmetic, so a total past the long range
            // throws instead of wrapping.
            unitsScaled = checked(unitsScaled + line.QuantityScaled);
            netScaled = checked(netScaled + line.NetScaled);
            grossScaled = checked(grossScaled + line.GrossScaled);
        }

        // The profit is the net revenue less the cost of the sold movements in the window.
        // No sold movements in the window, no profit at all. The margin is the profit over that net revenue, none when the net is zero.
        Money? profit = null;
        decimal? margin = null;
        // Cost is read from the ledger only when the actor may see it and the window has sale
        // lines. Otherwise profit and margin stay null.
        if (withCost && lines.Count > 0)
        {
            var movements = ledger.Read(new StockLedgerQuery(request.ProductUid, FromBusinessDay: request.From, ToBusinessDay: request.To))
                .Where(entry => MovementBuckets.BucketOf(entry.Reason, entry.SourceType) == MovementBucket.Sold)
                .ToList();
            if (movements.Count > 0)
            {
                long costScaled = 0;
                foreach (var movement in movements)
                {
                    // Each sold movement's cost effect is negated before summing, so costScaled
                    // holds the opposite of the summed effect, and profit is net minus that;
                    // checked arithmetic throws OverflowException rather than wrapping.
                    costScaled = checked(costScaled - movement.CostEffect.ScaledUnits);
                }

                profit = Money.FromScaledUnits(checked(netScaled - costScaled), currency);
                // Margin is a fraction, not a percentage. With net 100000 and cost 60000 scaled
                // units, it is 40000 / 100000 = 0.4. A zero net leaves it null and avoids a
                // division by zero.
                margin = netScaled == 0
                    ? null
                    : (decimal)(netScaled - costScaled) / netScaled;
            }
        }

        var startFrom = this.startOfDay(request.From);
        // The window's To is inclusive, so the audit range ends at the start of the following day.
        // From 1 March to 31 March reads rows from startOfDay(1 March) up to startOfDay(1 April).
        var startAfter = this.startOfDay(request.To.AddDays(1));
        var changes = new List<(ProductAuditRow Row, ProductPriceField Field, Money? Before, Money? After)>();
        var rows = this.source.AuditRows(request.ProductUid, startFrom, startAfter);
        foreach (var row in rows)
        {
            var before = Rendered(row.Before);
            var after = Rendered(row.After);
            // Fields are walked in display order, so one row's changes are listed as Price, Cost,
            // Minimum, then Mrp.
            foreach (var (field, key) in Fields)
            {
                // Price and Mrp are always commercial, COST and MINIMUM fold in only under PRODUCT_VIEW_COST.
                var commercial = field is ProductPriceField.Price or ProductPriceField.Mrp;
                // Cost and Minimum rows are skipped entirely for actors without PRODUCT_VIEW_COST,
                // so they never appear in the list.
                if (!commercial && !withCost)
                {
                    continue;
                }

                var decodedBefore = MoneyOf(before, key, currency);
                var decodedAfter = MoneyOf(after, key, currency);
                var created = row.Action == AuditAction.ProductCreated;
                // A create row shows every field it set, with no before value, and skips only
                // fields that have no readable after value.
                if (created && decodedAfter is null)
                {
                    continue;
                }

                // On a non-create row, a key absent from the after text means the field was not
                // touched, so it yields no change even if before holds it.
                if (!created && !after.ContainsKey(key))
                {
                    continue;
                }

                // An update that rewrote a field with the same amount, or whose before and after
                // both fail to decode, is not listed.
                if (!created && decodedBefore == decodedAfter)
                {
                    continue;
                }

                changes.Add((row, field, created ? null : decodedBefore, decodedAfter));
            }
        }

        // The last edit is the first windowed row in the source's own order.
        var names = this.names.Users([.. rows.Select(row => row.UserUid).Distinct()]);
        // The latest edit carries ProductPriceField.All and no amounts. It marks only who acted
        // and when. An editor missing from the directory shows as an empty name.
        ProductPriceChange? lastEdited = rows.Count == 0
            ? null
            : new ProductPriceChange(rows[0].At, rows[0].UserUid, names.TryGetValue(rows[0].UserUid, out var latest) ? latest : string.Empty,
                ProductPriceField.All, null, null);

        // Quantities are scaled by one million, so 2,500,000 scaled units reads as 2.5 units sold.
        // Revenue is the gross total, while profit and margin use the net.
        var performance = new ProductPerformance(
            unitsScaled / 1_000_000m,
            Money.FromScaledUnits(grossScaled, currency),
            profit,
            margin,
            this.source.LastSold(request.ProductUid));

        var shown = new List<ProductPriceChange>();
        foreach (var change in changes)
        {
            shown.Add(new ProductPriceChange(
                change.Row.At,
                change.Row.UserUid,
                names.TryGetValue(change.Row.UserUid, out var editor) ? editor : string.Empty,
                change.Field,
                change.Before,
                change.After));
        }

        return Task.FromResult(new ProductHistory(performance, shown, lastEdited, withCost));
    }

    private static Dictionary<string, string> Rendered(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var fragment in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = fragment.IndexOf('=', StringComparison.Ordinal);
            // A split above zero drops fragments with no '=' or an empty key. A later duplicate
            // key overwrites an earlier one.
            if (split > 0)
            {
                result[fragment[..split]] = fragment[(split + 1)..];
            }
        }

        return result;
    }

    /// <summary>
    /// A missing key or a value that is not a plain signed integer gives null rather than throwing.
    /// </summary>
    private static Money? MoneyOf(Dictionary<string, string> rendered, string key, Currency currency)
        => rendered.TryGetValue(key, out var text) && long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var scaled)
            ? Money.FromScaledUnits(scaled, currency)
            : null;
}
