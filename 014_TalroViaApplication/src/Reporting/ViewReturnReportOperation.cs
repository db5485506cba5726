/*
 * Runs the sales-return report. The base supplies the sales permission and the branch, and this
 * operation adds only the cashier-narrowing check before passing the request unchanged to the
 * store's return read.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Reads sales returns by return date - sales report.</summary>
[EditionFeature(Feature.MultiBranch)]
public sealed class ViewReturnReportOperation : SalesReportOperation<SalesDocumentRequest, ReturnReport>
{
    private readonly ISalesReportSuiteStore reports;

    public ViewReturnReportOperation(ISalesReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<ReturnReport> ExecuteAsync(UserActor actor, SalesDocumentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The check has already audited a narrowing it refuses. The refused report keeps the
        // requested range but reads no returns.
        if (!await MayNarrowByCashierAsync(actor, request.Filter, cancellationToken).ConfigureAwait(false))
            return ReturnReport.Refused(SalesSuiteVerdict.StaffPerformanceRefused, request.Range);

        return reports.ReadReturns(request);
    }
}
