/*
 * Reads every expense in a requested period for the desk, but only once the actor holds the
 * expense-view grant. A refusal skips the store and returns an empty report that names that grant.
 * A permitted read takes the rows, total, count and truncation flag from the report suite store,
 * and names the financial-report grant instead.
 */
namespace TalroVia.Application.Reporting;

using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Core.Editions;

/// <summary>Every expense in a period — the list an owner reads before signing off.</summary>
[EditionFeature(Feature.ExpenseManagement)]
public sealed record ExpenseDetailReport(FinancialReportVerdict Verdict, PermissionKey Required, ReportRange Range,
    IReadOnlyList<ExpenseDetailRow>? Expenses, Money Total, int Count, bool Truncated)
{
    /// <summary>
    /// A null Expenses list reads as empty here, so callers never need a null check.
    /// </summary>
    public IReadOnlyList<ExpenseDetailRow> Rows => Expenses ?? [];

    /// <summary>Did the business spend nothing at all in the period.</summary>
    public bool NothingSpent => Verdict == FinancialReportVerdict.Reported && Count == 0;

    /// <summary>
    /// A refusal has no rows, a zero count and a default total. NothingSpent stays false because
    /// the verdict is not Reported.
    /// </summary>
    public static ExpenseDetailReport Refused(PermissionKey required, ReportRange range)
        => new(FinancialReportVerdict.StatementRefused, required, range, [], default, 0, false);
}

/// <summary>Reads the expense detail for the desk, once the actor may view expenses.</summary>
[EditionFeature(Feature.ExpenseManagement)]
public sealed class ViewExpenseDetailReportOperation : FinancialReportOperation<ExpenseDetailReport>
{
    private readonly IFinancialReportSuiteStore reports;

    public ViewExpenseDetailReportOperation(IFinancialReportSuiteStore reports, TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(audit);
        this.reports = reports;
    }

    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;

    protected override async Task<ExpenseDetailReport> ExecuteAsync(UserActor actor, FinancialReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The grant is checked before the store is touched, so a refused actor causes no read.
        if (!await PermittedAsync(actor, Permissions.ExpenseView, cancellationToken).ConfigureAwait(false))
            return ExpenseDetailReport.Refused(Permissions.ExpenseView, request.Range);

        // The store caps the rows at the request's effective row limit, and reports whether the
        // list was truncated.
        var (rows, total, count, truncated) = reports.ReadExpenseDetail(request.Filter, request.EffectiveRowLimit);
        return new ExpenseDetailReport(FinancialReportVerdict.Reported, Permissions.ReportViewFinancial, request.Range,
            rows, total, count, truncated);
    }
}
