using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The inventory report family's read side — reports run against the one inventory
/// projection (sql/088).
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public interface IInventoryReportSuiteStore
{
    /// <summary>
    /// Each read takes a flag for money; with it false the report carries no value figure.
    /// </summary>
    StockSummaryReport ReadStockSummary(InventoryReportRequest request, bool includeValue);
    /// <summary>
    /// Stock levels carry no money, so no flag is needed.
    /// </summary>
    StockLevelReport ReadStockLevels(StockLevelRequest request);
    StockFlowReport ReadStockFlow(InventoryReportRequest request, bool includeValue);
    /// <summary>
    /// Cost and retail value are asked for separately, because either may be withheld by policy.
    /// </summary>
    StockValuationReport ReadStockValuation(
        InventoryReportRequest request, bool includeCost, bool includeRetail);
    ExpiringStockReport ReadExpiringStock(ExpiryRequest request, bool includeValue);
}
#pragma warning restore CA1040
