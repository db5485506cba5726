using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Reads one day or month from the sales summaries - sales report.</summary>
/// <remarks>
/// A cashier filter asked for without staff performance is refused before anything is read, and the refusal is audited.
/// </remarks>
[EditionFeature(Feature.MultiBranch)]
public sealed class ViewSalesDetailOperation : SalesReportOperation<SalesDocumentRequest, SalesDetailReport>
{
    private readonly ISalesReportSuiteStore reports;

    public ViewSalesDetailOperation(ISalesReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<SalesDetailReport> ExecuteAsync(UserActor actor, SalesDocumentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The check comes before the read, so a refused request never touches the sales summaries.
        if (!await MayNarrowByCashierAsync(actor, request.Filter, cancellationToken).ConfigureAwait(false))
            return SalesDetailReport.Refused(SalesSuiteVerdict.StaffPerformanceRefused, request.Range);

        // No cost decision is made here; the detail read takes the request alone.
        return reports.ReadDetail(request);
    }
}
