using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Reads one day or month from the sales summaries, grouped - sales report.</summary>
/// <remarks>
/// <para>
/// Whether cost and gross-profit are read at all is decided by the cost gate; a person it turns away still reads the whole run, cost-free.
/// </para>
///
/// <para>
/// Grouping by the staff member who operated the till needs staff performance: asked for without it the run is refused
/// before anything is read, and the refusal is audited.
/// </para>
///
/// <para>Live, so branch-scoped, the sales permission, and sales data leaves the selling branch never.</para>
/// </remarks>
[EditionFeature(Feature.MultiBranch)]
public sealed class ViewSalesByGroupOperation : SalesReportOperation<SalesGroupRequest, SalesGroupReport>
{
    private readonly ISalesReportSuiteStore reports;

    public ViewSalesByGroupOperation(ISalesReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Guid? registerUid)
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

        // Grouping by cashier and filtering by cashier are checked separately, so each refusal is
        // audited on its own and a refused grouping never reaches the filter check.
        if (request.Grouping == SalesGrouping.Cashier && !actor.Permissions.Has(Permissions.ReportViewStaffPerformance))
        {
            await AuditAsync(actor, AuditAction.OperationRefused, AuditEntityType.Report, entityUid: null,
                before: AuditValue.Absent, after: AuditValue.FromText(Permissions.ReportViewStaffPerformance.Name), cancellationToken).ConfigureAwait(false);
            return SalesGroupReport.Refused(SalesSuiteVerdict.StaffPerformanceRefused, request.Grouping, request.Range);
        }

        // Only reached when the grouping is allowed; a cashier filter still needs the same right.
        if (!await MayNarrowByCashierAsync(actor, request.Filter, cancellationToken).ConfigureAwait(false))
            return SalesGroupReport.Refused(SalesSuiteVerdict.StaffPerformanceRefused, request.Grouping, request.Range);

        // Cost is decided after both refusals, so a refused run never consults the cost gate; a
        // person the gate turns away still gets the report, without cost.
        bool includeCost = SalesCostGate.Allows(actor, request.Grouping);
        return reports.ReadGroup(request, includeCost);
    }
}
