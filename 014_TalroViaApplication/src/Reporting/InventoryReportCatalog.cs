using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Inventory family: the stock reports, each drilling to the product movement report or to the
/// stock summary, and the product movement report itself, which declares no drill.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class InventoryReportCatalog : IReportFamilyCatalog
{
    /// <summary>The row every stock report drills to (RPT-INV-001 -> 013 Product Movement).</summary>
    private static readonly ReportId ProductHistory = ReportId.For("RPT-INV-013");

    /// <summary>The stock summary report (001), where 003's drill lands.</summary>
    private static readonly ReportId StockSummary = ReportId.For("RPT-INV-001");

    /// <summary>The dimensions every stock-movement report shares.</summary>
    private const ReportDimensions StockDimensions = ReportDimensions.Branch | ReportDimensions.Location
        | ReportDimensions.Product | ReportDimensions.Category | ReportDimensions.Brand;

    /// <inheritdoc />
    public ReportFamily Family => ReportFamily.Inventory;

    /// <inheritdoc />
    public IReadOnlyList<ReportDefinition> Definitions =>
    [
        Row("RPT-INV-001", "reports.port.rpt-inv-001.name", "reports.port.rpt-inv-001.description",
            StockDimensions, typeof(ViewStockSummaryOperation), drillTo: ProductHistory),
        Row("RPT-INV-002", "reports.port.rpt-inv-002.name", "reports.port.rpt-inv-002.description",
            StockDimensions, typeof(ViewStockFlowOperation), drillTo: ProductHistory),
        Row("RPT-INV-003", "reports.port.rpt-inv-003.name", "reports.port.rpt-inv-003.description",
            StockDimensions, typeof(ViewStockValuationOperation), drillTo: StockSummary),
        Row("RPT-INV-004", "reports.port.rpt-inv-004.name", "reports.port.rpt-inv-004.description",
            StockDimensions, typeof(ViewStockLevelsOperation), drillTo: ProductHistory),
        Row("RPT-INV-005", "reports.port.rpt-inv-005.name", "reports.port.rpt-inv-005.description",
            StockDimensions, typeof(ViewStockLevelsOperation), drillTo: ProductHistory),
        Row("RPT-INV-006", "reports.port.rpt-inv-006.name", "reports.port.rpt-inv-006.description",
            ReportDimensions.None, typeof(ViewNegativeStockReportOperation), drillTo: ProductHistory),
        Row("RPT-INV-008", "reports.port.rpt-inv-008.name", "reports.port.rpt-inv-008.description",
            StockDimensions, typeof(ViewExpiringStockOperation), drillTo: ProductHistory),
        Row("RPT-INV-009", "reports.port.rpt-inv-009.name", "reports.port.rpt-inv-009.description",
            StockDimensions, typeof(ViewExpiringStockOperation), drillTo: ProductHistory),
        Row("RPT-INV-013", "reports.port.rpt-inv-013.name", "reports.port.rpt-inv-013.description",
            StockDimensions, typeof(ViewProductMovementReportOperation), declaresNoDrill: true),
    ];

    /// <summary>A definition, from its id rather than its position.</summary>
    private static ReportDefinition Row(
        string requirementId,
        string nameKey,
        string descriptionKey,
        ReportDimensions honours,
        Type operationType,
        ReportId? drillTo = null,
        bool declaresNoDrill = false) => new(
            ReportId.For(requirementId),
            ReportFamily.Inventory,
            Permissions.ReportViewInventory,
            Permissions.ReportExportInventory,
            nameKey,
            descriptionKey,
            honours,
            operationType,
            drillTo,
            declaresNoDrill,
            null);
}
