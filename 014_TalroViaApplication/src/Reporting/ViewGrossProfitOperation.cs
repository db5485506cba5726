using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Reads revenue, cost and gross-profit for a period, grouped - sales report.</summary>
/// <remarks>
/// Cost is gated on report:view_profit, not on the sales permission that ran the query: the cost this report reads is the cost of
/// what was sold, so reading it is reading the margin.
///
/// A refusal for lack of the profit right is audited.
/// </remarks>
[EditionFeature(Feature.MultiBranch)]
public sealed class ViewGrossProfitOperation : SalesReportOperation<SalesGroupRequest, SalesGroupReport>
{
    private readonly ISalesReportSuiteStore reports;

    public ViewGrossProfitOperation(ISalesReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<SalesGroupReport> ExecuteAsync(UserActor actor, SalesGroupRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The profit right is checked first, so an actor missing both profit and staff performance
        // is refused and audited only for profit.
        if (!actor.Permissions.Has(Permissions.ReportViewProfit))
        {
            await AuditAsync(actor, AuditAction.OperationRefused, AuditEntityType.Report, entityUid: null,
                before: AuditValue.Absent, after: AuditValue.FromText(Permissions.ReportViewProfit.Name), cancellationToken).ConfigureAwait(false);
            return SalesGroupReport.Refused(SalesSuiteVerdict.ProfitRefused, request.Grouping, request.Range);
        }

        // Cashier grouping needs staff performance on top of profit; the filter check that follows
        // covers narrowing within other groupings.
        if (request.Grouping == SalesGrouping.Cashier && !actor.Permissions.Has(Permissions.ReportViewStaffPerformance))
        {
            await AuditAsync(actor, AuditAction.OperationRefused, AuditEntityType.Report, entityUid: null,
                before: AuditValue.Absent, after: AuditValue.FromText(Permissions.ReportViewStaffPerformance.Name), cancellationToken).ConfigureAwait(false);
            return SalesGroupReport.Refused(SalesSuiteVerdict.StaffPerformanceRefused, request.Grouping, request.Range);
        }

        if (!await MayNarrowByCashierAsync(actor, request.Filter, cancellationToken).ConfigureAwait(false))
            return SalesGroupReport.Refused(SalesSuiteVerdict.StaffPerformanceRefused, request.Grouping, request.Range);

        // Cost is always included here, because every run that reaches this line already holds the
        // profit right.
        return reports.ReadGroup(request, includeCost: true);
    }
}
