namespace TalroVia.Application.Reporting;

using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Core.Editions;

/// <summary>How the period's expenses were settled — how many payment types, the first and last numbers, and the
/// amount paid out of the till.</summary>
[EditionFeature(Feature.ExpenseManagement)]
public readonly record struct ExpenseFacts(int Types, string? FirstNumber, string? LastNumber, Money PaidFromCash);

/// <summary>One day's movement on one drawer.</summary>
[EditionFeature(Feature.ExpenseManagement)]
public readonly record struct CashDayRow(DateOnly BusinessDay, Guid RegisterUid, Money In, Money Out, int Movements);

/// <summary>Reads the expense summary for the desk, with the comparison span and the profit when those apply.</summary>
[EditionFeature(Feature.ExpenseManagement)]
public sealed class ViewExpenseSummaryReportOperation : FinancialReportOperation<ExpenseSummaryReport>
{
    private readonly IFinancialReportSuiteStore reports;
    private readonly ViewProfitAndLossOperation? profitAndLoss;

    public ViewExpenseSummaryReportOperation(IFinancialReportSuiteStore reports, TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid, Guid? registerUid, ViewProfitAndLossOperation? profitAndLoss = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(audit);
        this.reports = reports;
        this.profitAndLoss = profitAndLoss;
    }

    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;

    protected override async Task<ExpenseSummaryReport> ExecuteAsync(UserActor actor, FinancialReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        if (!await PermittedAsync(actor, Permissions.ExpenseView, cancellationToken).ConfigureAwait(false))
            return ExpenseSummaryReport.Refused(Permissions.ExpenseView, request.Range);

        // The current span is read first; count and truncation describe this span only.
        var (categories, total, count, truncated) = reports.ReadExpenseSummary(request.Filter, request.EffectiveRowLimit);

        // The same expenses over the comparison span, when the request names one.
        IReadOnlyList<ExpenseCategoryTotal>? priorCategories = null;
        Money? priorTotal = null;
        if (request.CompareWith is { } @base)
        {
            // The comparison reuses the same filter moved onto the comparison span and the same
            // row limit; its count and truncation are discarded.
            var (priorSpending, priorSpend, _, _) = reports.ReadExpenseSummary(request.Filter.Over(@base), request.EffectiveRowLimit);
            priorCategories = priorSpending;
            priorTotal = priorSpend;
        }

        return new ExpenseSummaryReport(FinancialReportVerdict.Reported, Permissions.ReportViewFinancial, request.Range,
            categories, total, count, truncated)
        {
            Facts = reports.ReadExpenseFacts(request.Filter),
            PriorCategories = priorCategories,
            PriorTotal = priorTotal,
            Profit = await ProfitAsync(actor, request, cancellationToken).ConfigureAwait(false),
        };
    }

    /// <summary>
    /// Returns null rather than refusing the whole summary, so a desk without profit rights still
    /// gets the expense figures.
    /// </summary>
    private async Task<ProfitAndLoss?> ProfitAsync(UserActor actor, FinancialReportRequest request, CancellationToken cancellationToken)
    {
        // Needs both its own grant and profit's — the desk that cannot read what was taken must not read what was
        // then left over.
        if (profitAndLoss is null
            || !actor.Permissions.Has(Permissions.ReportViewProfit)
            || !actor.Permissions.Has(Permissions.FinanceViewProfitAndLoss))
            return null;

        // The profit operation runs its own guard, so anything but an executed verdict yields no
        // profit rather than an error.
        var profit = await profitAndLoss.InvokeAsync(actor, FinancialReportGates.StatementFor(request.Filter), cancellationToken).ConfigureAwait(false);
        // A null constructor argument also yields no profit, since the optional operation is
        // simply absent.
        return profit.Verdict == GuardVerdict.Executed ? profit.Result.Statement : null;
    }
}

/// <summary>Shares and changes between money amounts, for the report rows.</summary>
[EditionFeature(Feature.ExpenseManagement)]
public static class FinancialShare
{
    /// <summary>Part of a whole, rounded to three places.
    /// Null when the whole is nothing, so there is no share to quote.</summary>
    public static decimal? Of(Money part, Money whole)
        => whole.ScaledUnits != 0 ? decimal.Round((decimal)part.ScaledUnits / whole.ScaledUnits, 3, MidpointRounding.AwayFromZero) : null;

    /// <summary>By how much this moved relative to what it was then — the change as a share, to three places.
    /// Null when the base is nothing, so there is no change to quote.</summary>
    public static decimal? Change(Money now, Money then)
        => then.ScaledUnits != 0
            ? decimal.Round((decimal)(now.ScaledUnits - then.ScaledUnits) / System.Math.Abs(then.ScaledUnits), 3, MidpointRounding.AwayFromZero)
            : null;

}
