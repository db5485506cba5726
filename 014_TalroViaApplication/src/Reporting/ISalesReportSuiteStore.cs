using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The sales detail reports — one read per report (sql/092). Each says how many rows
/// stood outside the limit.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public interface ISalesReportSuiteStore
{
    /// <summary>The documents' own figures.</summary>
    SalesDetailReport ReadDetail(SalesDocumentRequest request);

    /// <summary>One row per chosen key, summing the group's own figures.</summary>
    SalesGroupReport ReadGroup(SalesGroupRequest request, bool includeCost);

    /// <summary>
    /// These reads take the same document request as the detail report and carry no cost flag, so
    /// none of them folds cost.
    /// </summary>
    VoidReport ReadVoids(SalesDocumentRequest request);
    ReturnReport ReadReturns(SalesDocumentRequest request);
    HeldOrderReport ReadHeldOrders(SalesDocumentRequest request);
    CustomItemReport ReadCustomItems(SalesDocumentRequest request);
    PriceDeviationReport ReadPriceDeviations(SalesDocumentRequest request);
}
#pragma warning restore CA1040
