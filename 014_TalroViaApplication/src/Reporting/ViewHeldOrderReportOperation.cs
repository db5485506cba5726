using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Reads orders still sitting as held drafts in the till - sales report.</summary>
/// <remarks>
/// Live: the report carries no period, because a held draft is only reported while it is still held.
/// </remarks>
[EditionFeature(Feature.MultiBranch)]
public sealed class ViewHeldOrderReportOperation : SalesReportOperation<SalesDocumentRequest, HeldOrderReport>
{
    private readonly ISalesReportSuiteStore reports;

    public ViewHeldOrderReportOperation(ISalesReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<HeldOrderReport> ExecuteAsync(UserActor actor, SalesDocumentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The refused report carries no range, because a held-order report has no period.
        if (!await MayNarrowByCashierAsync(actor, request.Filter, cancellationToken).ConfigureAwait(false))
            return HeldOrderReport.Refused(SalesSuiteVerdict.StaffPerformanceRefused);

        // Held drafts are read from the request alone; no cost decision is made.
        return reports.ReadHeldOrders(request);
    }
}
