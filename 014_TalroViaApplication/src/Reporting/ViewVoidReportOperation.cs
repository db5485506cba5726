/*
 * Runs the voided-sales report in two steps: the inherited cashier-narrowing check, then the store
 * read. Without staff performance, a filter narrowed by cashier yields an audited refusal and a
 * refused report for the requested range. A filter that does not narrow by cashier always passes.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Reads sales that were voided - sales report.</summary>
[EditionFeature(Feature.MultiBranch)]
public sealed class ViewVoidReportOperation : SalesReportOperation<SalesDocumentRequest, VoidReport>
{
    private readonly ISalesReportSuiteStore reports;

    public ViewVoidReportOperation(ISalesReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// The method is async only for the audit a refusal writes; the store read below is not
    /// awaited.
    /// </summary>
    protected override async Task<VoidReport> ExecuteAsync(UserActor actor, SalesDocumentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        if (!await MayNarrowByCashierAsync(actor, request.Filter, cancellationToken).ConfigureAwait(false))
            return VoidReport.Refused(SalesSuiteVerdict.StaffPerformanceRefused, request.Range);

        return reports.ReadVoids(request);
    }
}
