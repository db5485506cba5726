using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The supplier report suite's read — one request, one projection, its sections read from the same
/// source (sql/091).
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public interface ISupplierReportSuiteStore
{
    /// <summary>
    /// Every figure and section the suite needs, in one read.
    /// </summary>
    SupplierReportSuite Read(
        SupplierReportRequest request, bool includeCost, bool includeBalances = true);
}
#pragma warning restore CA1040
