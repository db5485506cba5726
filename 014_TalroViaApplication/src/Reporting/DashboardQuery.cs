/*
 * Builds a dashboard for one user by calling several guarded read operations in a fixed order:
 * cash, stock value, receivables, profit, the period's sales, shelves and then the sales trend.
 * StreamAsync yields one update per widget as soon as that widget is read. Each read is wrapped in
 * SafeAsync, so an ordinary exception marks only that widget as failed, while cancellation still
 * ends the stream. ReadAsync drains the stream and folds the updates into a single
 * DashboardSnapshot along with the set of failed widgets. The trend depends on the daily sales
 * read: it reuses that result, and it is reported as failed without any queries when that read
 * failed.
 */
using System.Runtime.CompilerServices;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Reporting;

[EditionFeature(Feature.ReportsRange)]
public sealed class DashboardQuery
{
    /// <summary>
    /// Number of days in the trend, ending on the period's last day; for example, a period ending
    /// on the 10th gives the days from the 4th to the 10th, oldest first.
    /// </summary>
    public const int TrendLength = 7;

    private readonly ViewSalesSummaryOperation sales;
    private readonly ViewMoneyPositionOperation money;
    private readonly ViewStockValueOperation stock;
    private readonly ViewReceivablesOperation receivables;
    private readonly ViewLowStockOperation lowStock;
    /// <summary>
    /// Invoked on every shelves read, so the location is resolved each time the dashboard is read
    /// rather than once at construction.
    /// </summary>
    private readonly Func<Guid> sellableLocation;
    private readonly Currency currency;
    /// <summary>
    /// May be null; in that case the profit widget reports a null amount instead of failing.
    /// </summary>
    private readonly ViewProfitAndLossOperation profitAndLoss;

    public DashboardQuery(ViewSalesSummaryOperation sales, ViewMoneyPositionOperation money, ViewStockValueOperation stock, ViewReceivablesOperation receivables, ViewLowStockOperation lowStock, Func<Guid> sellableLocation, Currency currency, ViewProfitAndLossOperation? profitAndLoss = null)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(money);
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(receivables);
        ArgumentNullException.ThrowIfNull(lowStock);
        ArgumentNullException.ThrowIfNull(sellableLocation);

        this.sales = sales;
        this.money = money;
        this.stock = stock;
        this.receivables = receivables;
        this.lowStock = lowStock;
        this.sellableLocation = sellableLocation;
        this.currency = currency;
        this.profitAndLoss = profitAndLoss;
    }

    /// <summary>
    /// Uses the filter's range only when its end is later than DateOnly.MinValue and the range is
    /// not empty. For example, a default range whose To is MinValue falls back to today..today.
    /// </summary>
    private static ReportRange PeriodOf(ReportFilter filter, DateOnly today)
        => filter.Range.To > DateOnly.MinValue && !filter.Range.IsEmpty ? filter.Range : new ReportRange(today, today);

    public async Task<DashboardSnapshot> ReadAsync(UserActor actor, ReportFilter filter, DateOnly today, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Each value stays null until its widget arrives without failing. A widget whose read was
        // not executed also stays null, but it is not added to the failed set.
        Money? cash = null, shelvesWorth = null, owed = null, profit = null;
        SalesSummary? day = null;
        IReadOnlyList<TrendDay>? trend = null;
        ShelfSummary? shelves = null;
        HashSet<DashboardWidget> failed = [];

        await foreach (DashboardWidgetUpdate arrived in StreamAsync(actor, filter, today, cancellationToken).ConfigureAwait(false))
        {
            if (arrived.Outcome is DashboardWidgetOutcome.Failed)
            {
                failed.Add(arrived.Widget);
                continue;
            }

            // Widgets not listed here leave the snapshot unchanged.
            switch (arrived.Widget)
            {
                case DashboardWidget.Cash: cash = arrived.Amount; break;
                case DashboardWidget.StockValue: shelvesWorth = arrived.Amount; break;
                case DashboardWidget.Receivables: owed = arrived.Amount; break;
                case DashboardWidget.TodaysProfit: profit = arrived.Amount; break;
                case DashboardWidget.TodaysSales: day = arrived.Sales; break;
                case DashboardWidget.SalesTrend: trend = arrived.Days; break;
                case DashboardWidget.Shelves: shelves = arrived.Shelves; break;
            }
        }

        return new DashboardSnapshot(cash, shelvesWorth, owed, day, trend, shelves, today, currency, profit, failed);
    }

    public async IAsyncEnumerable<DashboardWidgetUpdate> StreamAsync(UserActor actor, ReportFilter filter, DateOnly today, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        ReportRange period = PeriodOf(filter, today);
        // Carries the chosen period into the filter and keeps its preset; the daily sales request
        // and the trend requests are built from this filter.
        ReportFilter over = filter.Over(period, filter.Preset);

        // Checked before each widget so that cancellation stops the stream between reads; a
        // cancellation raised during a read is rethrown by SafeAsync.
        cancellationToken.ThrowIfCancellationRequested();
        yield return await SafeAsync(
            DashboardWidget.Cash,
            async () =>
            {
                GuardedOutcome<IReadOnlyList<TalroVia.Domain.Finance.AccountPosition>> outcome =
                    await money.InvokeAsync(actor, false, cancellationToken).ConfigureAwait(false);
                return DashboardWidgetUpdate.Figure(DashboardWidget.Cash, Sum(outcome));
            }).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        yield return await SafeAsync(
            DashboardWidget.StockValue,
            async () =>
            {
                GuardedOutcome<Money> outcome =
                    await stock.InvokeAsync(actor, true, cancellationToken).ConfigureAwait(false);
                return DashboardWidgetUpdate.Figure(DashboardWidget.StockValue, Value(outcome));
            }).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        yield return await SafeAsync(
            DashboardWidget.Receivables,
            async () =>
            {
                GuardedOutcome<Money> outcome =
                    await receivables.InvokeAsync(actor, PartyKind.Customer, cancellationToken).ConfigureAwait(false);
                return DashboardWidgetUpdate.Figure(DashboardWidget.Receivables, Value(outcome));
            }).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        yield return await SafeAsync(
            DashboardWidget.TodaysProfit,
            async () => DashboardWidgetUpdate.Figure(DashboardWidget.TodaysProfit, await ProfitAsync(actor, period, cancellationToken).ConfigureAwait(false))).ConfigureAwait(false);

        // Assigned inside the lambda so that TrendAsync can reuse the daily summary instead of
        // requesting it again. It stays default if the sales call throws before the assignment.
        GuardedOutcome<SalesSummary> todays = default;
        // Held in a local rather than yielded directly, because the trend widget later checks
        // whether this read failed.
        DashboardWidgetUpdate daily = await SafeAsync(
            DashboardWidget.TodaysSales,
            async () =>
            {
                GuardedOutcome<SalesSummary> outcome =
                    await sales.InvokeAsync(actor, SalesSummaryRequest.For(over), cancellationToken).ConfigureAwait(false);
                todays = outcome;
                return DashboardWidgetUpdate.Period(todays.Verdict == GuardVerdict.Executed ? todays.Result : null);
            }).ConfigureAwait(false);
        yield return daily;

        cancellationToken.ThrowIfCancellationRequested();
        yield return await SafeAsync(
            DashboardWidget.Shelves,
            async () => DashboardWidgetUpdate.Shelf(await ShelvesAsync(actor, cancellationToken).ConfigureAwait(false))).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        // When the daily read failed, the trend is reported as failed without making any sales
        // calls.
        yield return daily.Outcome is DashboardWidgetOutcome.Failed
            ? DashboardWidgetUpdate.Failed(DashboardWidget.SalesTrend)
            : await SafeAsync(
                DashboardWidget.SalesTrend,
                async () => DashboardWidgetUpdate.Trend(await TrendAsync(actor, over, period, todays, cancellationToken).ConfigureAwait(false))).ConfigureAwait(false);
    }

    /// <summary>
    /// OperationCanceledException is rethrown so that the caller's cancellation ends the
    /// enumeration. Any other exception is reported under a tag such as
    /// "DashboardSnapshot.SafeAsync.Cash" and becomes a Failed update for that widget, so later
    /// widgets are still read.
    /// </summary>
    private static async Task<DashboardWidgetUpdate> SafeAsync(DashboardWidget widget, Func<Task<DashboardWidgetUpdate>> read)
    {
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            TalroVia.Core.Diagnostics.Faults.Report(exception, "DashboardSnapshot.SafeAsync." + widget);
            return DashboardWidgetUpdate.Failed(widget);
        }
    }

    private async Task<IReadOnlyList<TrendDay>?> TrendAsync(UserActor actor, ReportFilter over, ReportRange period, GuardedOutcome<SalesSummary> todays, CancellationToken cancellationToken)
    {
        // Returns null, not a failure, when the daily read was not executed or its summary was not
        // Reported.
        if (todays is not { Verdict: GuardVerdict.Executed, Result.Verdict: SalesSummaryVerdict.Reported })
            return null;

        List<TrendDay> trend = [];
        for (int back = TrendLength - 1; back >= 0; back--)
        {
            DateOnly on = period.To.AddDays(-back);
            // The daily summary is reused only for the last day of a one-day period. For a
            // multi-day period, all seven days are queried one by one, because the daily summary
            // covers the whole period rather than its last day. Each per-day request drops the
            // preset and passes 0, and its Result is used without checking the verdict.
            SalesSummary summary = back == 0 && period.Days == 1
                ? todays.Result
                : (await sales.InvokeAsync(actor, new SalesSummaryRequest(over.Over(new ReportRange(on, on), null), 0), cancellationToken).ConfigureAwait(false)).Result;

            trend.Add(new TrendDay(on, summary.Net, summary.Transactions));
        }
        return trend;
    }

    /// <summary>
    /// Gives null when no profit operation was supplied or when the guard did not execute the
    /// statement; otherwise it gives the period's net profit.
    /// </summary>
    private async Task<Money?> ProfitAsync(UserActor actor, ReportRange period, CancellationToken cancellationToken)
    {
        if (profitAndLoss is null)
            return null;

        GuardedOutcome<StatementResult<ProfitAndLoss>> outcome = await profitAndLoss
            .InvokeAsync(actor, new StatementRequest(period, null, ComparisonPeriod.None), cancellationToken)
            .ConfigureAwait(false);
        return outcome.Verdict is GuardVerdict.Executed ? outcome.Result.Statement.NetProfit : null;
    }

    private async Task<ShelfSummary?> ShelvesAsync(UserActor actor, CancellationToken cancellationToken)
    {
        // The sellable location is looked up at this point, for this read only.
        GuardedOutcome<IReadOnlyList<(Guid ProductId, Quantity OnHand, Quantity ReorderPoint, StockCondition Condition)>> outcome =
            await lowStock.InvokeAsync(actor, sellableLocation(), cancellationToken).ConfigureAwait(false);

        if (outcome.Verdict is not GuardVerdict.Executed)
            return null;

        // A null result is treated as an empty list, so the summary becomes zero low-stock
        // products and zero out-of-stock products.
        IReadOnlyList<(Guid ProductId, Quantity OnHand, Quantity ReorderPoint, StockCondition Condition)> rows = outcome.Result ?? [];
        return new ShelfSummary(
            rows.Count(row => row.Condition is StockCondition.LowStock),
            rows.Count(row => row.Condition is StockCondition.OutOfStock));
    }

    /// <summary>
    /// Adds every account balance to a zero in the configured currency. An executed outcome with no
    /// positions therefore gives zero, while a non-executed outcome gives null.
    /// </summary>
    private Money? Sum(GuardedOutcome<IReadOnlyList<TalroVia.Domain.Finance.AccountPosition>> outcome)
    {
        if (outcome.Verdict is not GuardVerdict.Executed)
            return null;

        Money total = Money.Zero(currency);
        foreach (TalroVia.Domain.Finance.AccountPosition position in outcome.Result ?? [])
            total = Money.Add(total, position.Balance);

        return total;
    }

    /// <summary>
    /// Passes the amount through only when the guard executed the operation; any other verdict
    /// gives null.
    /// </summary>
    private static Money? Value(GuardedOutcome<Money> outcome)
        => outcome.Verdict is GuardVerdict.Executed ? outcome.Result : null;
}
