using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The sales summary's own read. Returns are a separate folded figure, never spliced in.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public interface ISalesReportStore
{
    /// <summary>
    /// Sales, with returns as their own folded figures.
    /// </summary>
    SalesSummary Read(SalesSummaryRequest request, bool includeCost);
}
#pragma warning restore CA1040
