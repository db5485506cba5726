/*
 * Runs the price-deviation report for overridden and custom prices on the sales permission
 * inherited from the base. A request narrowed to one cashier by someone without staff performance
 * is audited and answered with a refused report for the same range. Any other request is read from
 * the store as it stands.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Reads override/custom-price summary rows - sales report.</summary>
[EditionFeature(Feature.MultiBranch)]
public sealed class ViewPriceDeviationReportOperation : SalesReportOperation<SalesDocumentRequest, PriceDeviationReport>
{
    private readonly ISalesReportSuiteStore reports;

    public ViewPriceDeviationReportOperation(ISalesReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<PriceDeviationReport> ExecuteAsync(UserActor actor, SalesDocumentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // This must come before the read, so no deviation rows are fetched for a refused
        // narrowing.
        if (!await MayNarrowByCashierAsync(actor, request.Filter, cancellationToken).ConfigureAwait(false))
            return PriceDeviationReport.Refused(SalesSuiteVerdict.StaffPerformanceRefused, request.Range);

        return reports.ReadPriceDeviations(request);
    }
}
