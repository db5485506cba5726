/*
 * Runs the custom-item sales report on the inherited sales permission: the cashier-narrowing check
 * comes first, and the store is read only once it passes. A refused narrowing returns a refused
 * report carrying the verdict and the requested range, so the caller still sees which period was
 * asked for.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Reads sales lines for custom items, grouped by name - sales report.</summary>
[EditionFeature(Feature.MultiBranch)]
public sealed class ViewCustomItemReportOperation : SalesReportOperation<SalesDocumentRequest, CustomItemReport>
{
    private readonly ISalesReportSuiteStore reports;

    public ViewCustomItemReportOperation(ISalesReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<CustomItemReport> ExecuteAsync(UserActor actor, SalesDocumentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The check has already audited any refusal; returning here leaves the store unread.
        if (!await MayNarrowByCashierAsync(actor, request.Filter, cancellationToken).ConfigureAwait(false))
            return CustomItemReport.Refused(SalesSuiteVerdict.StaffPerformanceRefused, request.Range);

        return reports.ReadCustomItems(request);
    }
}
