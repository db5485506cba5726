/*
 * Declares the sales report family's definitions as data, pairing each report id with the
 * dimensions it honours, the operation type that produces it, its permissions, its localisation
 * keys and an optional drill-through target. Most entries go through the Sales helper, which
 * applies the shared sales view and export permissions. rpt-sal-007 is built directly so it can
 * use the staff-performance view permission and add the Cashier dimension.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Reporting;

/// <summary>Sales family (rpt-sal-001..020): the sale-line reports.</summary>
[EditionFeature(Feature.ExtendedReports)]
public sealed class SalesReportCatalog : IReportFamilyCatalog
{
    /// <summary>
    /// Flag set for reports filterable by both document fields and line fields such as product,
    /// category and brand.
    /// </summary>
    private const ReportDimensions DocumentAndLine =
        ReportDimensions.Location | ReportDimensions.Register | ReportDimensions.Customer |
        ReportDimensions.Product | ReportDimensions.Category | ReportDimensions.Brand |
        ReportDimensions.PaymentMethod | ReportDimensions.SaleType;

    /// <summary>
    /// Narrower flag set, used only by rpt-sal-009 and rpt-sal-011.
    /// </summary>
    private const ReportDimensions SummaryOnly =
        ReportDimensions.Location | ReportDimensions.Register | ReportDimensions.Customer |
        ReportDimensions.Product;

    /// <summary>
    /// Drill target for most reports here; rpt-sal-003 is the detail report itself, so it passes a
    /// null target and sets declaresNoDrill.
    /// </summary>
    private static readonly ReportId SalesDetail = ReportId.For("rpt-sal-003");
    /// <summary>
    /// Drill target for rpt-sal-005 and rpt-sal-018.
    /// </summary>
    private static readonly ReportId ProductSales = ReportId.For("rpt-sal-004");

    public ReportFamily Family => ReportFamily.Sales;

    /// <summary>
    /// Expression-bodied, so each read builds a new list of new definitions.
    /// </summary>
    public IReadOnlyList<ReportDefinition> Definitions =>
    [
        Sales("rpt-sal-001", DocumentAndLine, typeof(ViewSalesByGroupOperation), SalesDetail),
        Sales("rpt-sal-002", DocumentAndLine, typeof(ViewSalesByGroupOperation), SalesDetail),
        Sales("rpt-sal-003", DocumentAndLine, typeof(ViewSalesDetailOperation), null, declaresNoDrill: true),
        Sales("rpt-sal-004", DocumentAndLine, typeof(ViewSalesByGroupOperation), SalesDetail),
        Sales("rpt-sal-005", DocumentAndLine, typeof(ViewSalesByGroupOperation), ProductSales),
        Sales("rpt-sal-006", DocumentAndLine, typeof(ViewSalesByGroupOperation), SalesDetail),

        new(ReportId.For("rpt-sal-007"), ReportFamily.Sales,
            Permissions.ReportViewStaffPerformance, Permissions.ReportExportSales,
            "reports.port.rpt-sal-007.name", "reports.port.rpt-sal-007.description",
            DocumentAndLine | ReportDimensions.Cashier, typeof(ViewCashierSalesOperation), SalesDetail),

        Sales("rpt-sal-009", SummaryOnly, typeof(ViewSalesByGroupOperation), SalesDetail),

        Sales("rpt-sal-011", SummaryOnly, typeof(ViewReturnReportOperation), SalesDetail),

        Sales("rpt-sal-012", ReportDimensions.Register, typeof(ViewVoidReportOperation), SalesDetail),

        Sales("rpt-sal-013", DocumentAndLine, typeof(ViewSalesByGroupOperation), SalesDetail),
        Sales("rpt-sal-014", DocumentAndLine, typeof(ViewSalesByGroupOperation), SalesDetail),

        Sales("rpt-sal-016", DocumentAndLine, typeof(ViewPriceDeviationReportOperation), SalesDetail),

        Sales("rpt-sal-018", DocumentAndLine, typeof(ViewGrossProfitOperation), ProductSales),

        Sales("rpt-sal-019", ReportDimensions.Register,
            typeof(ViewHeldOrderReportOperation), null, declaresNoDrill: true),

        Sales("rpt-sal-020",
            ReportDimensions.Location | ReportDimensions.Register | ReportDimensions.Customer
            | ReportDimensions.PaymentMethod | ReportDimensions.SaleType,
            typeof(ViewCustomItemReportOperation), SalesDetail),
    ];

    /// <summary>
    /// Builds both localisation keys from the id, e.g. "rpt-sal-004" gives
    /// "reports.port.rpt-sal-004.name"; Invariant keeps the keys independent of the current
    /// culture.
    /// </summary>
    private static ReportDefinition Sales(string id, ReportDimensions honours, Type operation,
        ReportId? drillTo, bool declaresNoDrill = false) => new(
        ReportId.For(id), ReportFamily.Sales, Permissions.ReportViewSales,
        Permissions.ReportExportSales,
        FormattableString.Invariant($"reports.port.{id}.name"),
        FormattableString.Invariant($"reports.port.{id}.description"),
        honours, operation, DrillTo: drillTo, DeclaresNoDrill: declaresNoDrill);
}
