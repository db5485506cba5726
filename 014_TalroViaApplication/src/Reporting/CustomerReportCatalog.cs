/*
 * Declares the fixed list of eight customer-family report definitions, exposed through
 * IReportFamilyCatalog. Every entry shares the same view and export permissions and the same
 * operation type. Entries differ in their id, the localisation keys for name and description, and
 * the dimensions they accept, combined as flags. The id after the operation type names another
 * report, either in this family or in the sales family, or is null. RPT-CUS-002 and RPT-CUS-003
 * pass null there followed by true. RPT-CUS-005 adds an unavailable notice key, and RPT-CUS-001,
 * RPT-CUS-002 and RPT-CUS-009 set AlsoRequires to CustomerViewBalance.
 */
using TalroVia.Core.Editions;
using TalroVia.Application.Security;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The customer family catalog: credit exposure, ageing and turnover.
/// </summary>
[EditionFeature(Feature.CustomerReports)]
public sealed class CustomerReportCatalog : IReportFamilyCatalog
{
    /// <summary>
    /// Static, so it is initialised before the instance Definitions list reads it. Every entry uses
    /// it as its view permission, so changing it moves the view permission for the whole family.
    /// </summary>
    private static readonly PermissionKey View = Permissions.ReportViewCustomer;
    /// <summary>
    /// The export permission shared by every entry. Export is granted separately from View, so one
    /// can be held without the other.
    /// </summary>
    private static readonly PermissionKey Export = Permissions.ReportExportCustomer;
    /// <summary>
    /// Every definition points to this one operation type, so the entries differ only in their
    /// data, not in the class they name.
    /// </summary>
    private static readonly Type Operation = typeof(ViewCustomerReportOperation);

    /// <inheritdoc/>
    public ReportFamily Family => ReportFamily.Customer;

    /// <inheritdoc/>
    public IReadOnlyList<ReportDefinition> Definitions { get; } =
    [
        // --- Credit ---
        new ReportDefinition(ReportId.For("RPT-CUS-001"), ReportFamily.Customer, View, Export,
            "reports.port.rpt-cus-001.name", "reports.port.rpt-cus-001.description",
            ReportDimensions.Customer | ReportDimensions.CustomerGroup,
            Operation, ReportId.For("RPT-CUS-009"))
        {
            // An object initializer applied after the positional arguments. An entry with it also
            // needs CustomerViewBalance besides View, while entries without it leave AlsoRequires
            // at its default.
            AlsoRequires = Permissions.CustomerViewBalance
        },
        new ReportDefinition(ReportId.For("RPT-CUS-002"), ReportFamily.Customer, View, Export,
            "reports.port.rpt-cus-002.name", "reports.port.rpt-cus-002.description",
            ReportDimensions.Customer,
            Operation, null, true)
        {
            AlsoRequires = Permissions.CustomerViewBalance
        },
        new ReportDefinition(ReportId.For("RPT-CUS-003"), ReportFamily.Customer, View, Export,
            "reports.port.rpt-cus-003.name", "reports.port.rpt-cus-003.description",
            ReportDimensions.Branch | ReportDimensions.Customer | ReportDimensions.CustomerGroup,
            Operation, null, true),
        // --- Turnover ---
        new ReportDefinition(ReportId.For("RPT-CUS-004"), ReportFamily.Customer, View, Export,
            "reports.port.rpt-cus-004.name", "reports.port.rpt-cus-004.description",
            ReportDimensions.Location | ReportDimensions.Register
                | ReportDimensions.Customer | ReportDimensions.Product
                | ReportDimensions.CustomerGroup,
            Operation, ReportId.For("RPT-SAL-003")),
        new ReportDefinition(ReportId.For("RPT-CUS-005"), ReportFamily.Customer, View, Export,
            "reports.port.rpt-cus-005.name", "reports.port.rpt-cus-005.description",
            ReportDimensions.Location | ReportDimensions.Register | ReportDimensions.Customer
                | ReportDimensions.Product | ReportDimensions.CustomerGroup,
            Operation, ReportId.For("RPT-SAL-018"),
            UnavailableNoticeKey: "reports.port.rpt-cus-005.unavailable"),
        new ReportDefinition(ReportId.For("RPT-CUS-008"), ReportFamily.Customer, View, Export,
            "reports.port.rpt-cus-008.name", "reports.port.rpt-cus-008.description",
            ReportDimensions.Customer | ReportDimensions.CustomerGroup,
            Operation, ReportId.For("RPT-CUS-001")),
        new ReportDefinition(ReportId.For("RPT-CUS-009"), ReportFamily.Customer, View, Export,
            "reports.port.rpt-cus-009.name", "reports.port.rpt-cus-009.description",
            ReportDimensions.Customer | ReportDimensions.CustomerGroup,
            Operation, ReportId.For("RPT-CUS-003"))
        {
            AlsoRequires = Permissions.CustomerViewBalance
        },
        new ReportDefinition(ReportId.For("RPT-CUS-012"), ReportFamily.Customer, View, Export,
            "reports.port.rpt-cus-012.name", "reports.port.rpt-cus-012.description",
            ReportDimensions.Customer | ReportDimensions.CustomerGroup,
            Operation, ReportId.For("RPT-CUS-004")),
    ];
}
