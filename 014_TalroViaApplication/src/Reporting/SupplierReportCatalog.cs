using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The reports the Supplier family lists (RPT-SUP-001, RPT-SUP-002, RPT-SUP-003, RPT-SUP-004, RPT-SUP-005,
/// RPT-SUP-006, RPT-SUP-007): goods received by supplier, supplier payments, amounts owed, a supplier statement,
/// bought by product, purchase orders, and purchase returns - nothing else.
/// </summary>
/// <remarks>
/// <para>
/// Browse is the family's view key and export the family's export key; the amounts-owed list and the statement
/// also need the supplier balance right.
/// </para>
/// </remarks>
[EditionFeature(Feature.MultiBranch)]
public sealed class SupplierReportCatalog : IReportFamilyCatalog
{
    // Keys.
    private static readonly PermissionKey View = ReportDefinition.PermissionFor(ReportFamily.Supplier);
    /// <summary>
    /// Both keys come from the family, so every entry below shares one browse and one export
    /// permission; extra rights are added per entry through AlsoRequires.
    /// </summary>
    private static readonly PermissionKey Export = ReportDefinition.ExportPermissionFor(ReportFamily.Supplier);

    // Ids in registry order - entry identities stable across locales.
    private static readonly ReportId Purchases = ReportId.For("RPT-SUP-001");
    /// <summary>
    /// The ids stay in registry order, and entries are identified by these ids rather than by their
    /// titles.
    /// </summary>
    private static readonly ReportId Payments = ReportId.For("RPT-SUP-002");
    private static readonly ReportId Payables = ReportId.For("RPT-SUP-003");
    private static readonly ReportId Statement = ReportId.For("RPT-SUP-004");
    private static readonly ReportId PurchaseHistory = ReportId.For("RPT-SUP-005");
    private static readonly ReportId PurchaseOrders = ReportId.For("RPT-SUP-006");
    private static readonly ReportId PurchaseReturns = ReportId.For("RPT-SUP-007");

    public ReportFamily Family => ReportFamily.Supplier;

    /// <summary>
    /// A new list is built on each read of Definitions. The trailing flag and null arguments sit in
    /// the same order in every entry, so keep them lined up when adding one.
    /// </summary>
    public IReadOnlyList<ReportDefinition> Definitions =>
    [
        new(Purchases, ReportFamily.Supplier, View, Export,
            NameKey: "reports.suppliers.bought.name", DescriptionKey: "reports.suppliers.bought.description",
            Honours: ReportDimensions.Branch | ReportDimensions.Location | ReportDimensions.Product | ReportDimensions.Category | ReportDimensions.Supplier | ReportDimensions.Brand,
            OperationType: typeof(ViewSupplierReportOperation), DrillTo: Statement, false, null),
        new(Payments, ReportFamily.Supplier, View, Export,
            NameKey: "reports.suppliers.paid.name", DescriptionKey: "reports.suppliers.paid.description",
            Honours: ReportDimensions.Branch | ReportDimensions.Supplier,
            OperationType: typeof(ViewSupplierReportOperation), DrillTo: null, true, null),
        new(Payables, ReportFamily.Supplier, View, Export,
            NameKey: "reports.suppliers.owe.name", DescriptionKey: "reports.suppliers.owe.description",
            Honours: ReportDimensions.Supplier,
            OperationType: typeof(ViewSupplierReportOperation), DrillTo: Statement, false, null)
        {
            AlsoRequires = Permissions.SupplierViewBalance,
        },
        // A supplier statement is company-wide, so it nominates no drill target of its own.
        new(Statement, ReportFamily.Supplier, View, Export,
            NameKey: "reports.suppliers.statement.name", DescriptionKey: "reports.suppliers.statement.description",
            Honours: ReportDimensions.None,
            OperationType: typeof(ViewSupplierReportOperation), DrillTo: null, true, null)
        {
            AlsoRequires = Permissions.SupplierViewBalance,
        },
        new(PurchaseHistory, ReportFamily.Supplier, View, Export,
            NameKey: "reports.suppliers.bought-by-product.name", DescriptionKey: "reports.suppliers.bought-by-product.description",
            Honours: ReportDimensions.Branch | ReportDimensions.Location | ReportDimensions.Product | ReportDimensions.Category | ReportDimensions.Supplier | ReportDimensions.Brand,
            OperationType: typeof(ViewSupplierReportOperation), DrillTo: null, true, null),
        new(PurchaseOrders, ReportFamily.Supplier, View, Export,
            NameKey: "reports.suppliers.orders.name", DescriptionKey: "reports.suppliers.orders.description",
            Honours: ReportDimensions.Location | ReportDimensions.Supplier,
            OperationType: typeof(ViewSupplierReportOperation), DrillTo: null, true, null),
        new(PurchaseReturns, ReportFamily.Supplier, View, Export,
            NameKey: "reports.suppliers.returns.name", DescriptionKey: "reports.suppliers.returns.description",
            Honours: ReportDimensions.Branch | ReportDimensions.Location | ReportDimensions.Product | ReportDimensions.Category | ReportDimensions.Supplier | ReportDimensions.Brand,
            OperationType: typeof(ViewSupplierReportOperation), DrillTo: null, true, null),
    ];
}
