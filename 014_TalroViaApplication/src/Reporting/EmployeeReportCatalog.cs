using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The catalogue of Employee Report definitions: EMP-001..004, EMP-008 and EMP-011.
/// A declaration, not behaviour; each row names the filters it honours, the view and
/// export permissions of the Employee family and the operation that runs it.
///
/// <para>
/// Every row sets `NarrowsToOwnRow`: an employee who can read these at all can still
/// only ever read their own data.
/// </para>
/// </summary>
[EditionFeature(Feature.ReportsEmployee)]
public sealed class EmployeeReportCatalog : IReportFamilyCatalog
{
    /// <summary>
    /// All six rows share this one view permission and the export permission below, so granting the
    /// Employee family's permissions opens every report here at once.
    /// </summary>
    private static readonly PermissionKey View = ReportDefinition.PermissionFor(ReportFamily.Employee);
    private static readonly PermissionKey Export = ReportDefinition.ExportPermissionFor(ReportFamily.Employee);

    public ReportFamily Family => ReportFamily.Employee;

    /// <summary>
    /// Each read builds a new list of new definitions. Rows differ only in their requirement id and
    /// the filter dimensions they honour.
    /// </summary>
    public IReadOnlyList<ReportDefinition> Definitions =>
    [
        Row("RPT-EMP-001", ReportDimensions.Location | ReportDimensions.Register | ReportDimensions.Cashier),
        Row("RPT-EMP-002", ReportDimensions.Location | ReportDimensions.Register | ReportDimensions.Cashier),
        Row("RPT-EMP-003", ReportDimensions.Location | ReportDimensions.Register | ReportDimensions.Cashier),
        Row("RPT-EMP-004", ReportDimensions.Register | ReportDimensions.Cashier),
        Row("RPT-EMP-008", ReportDimensions.Cashier),
        Row("RPT-EMP-011", ReportDimensions.Register | ReportDimensions.Cashier)
    ];

    /// <summary>
    /// honours is a flag set of filters, so RPT-EMP-008 accepts only a cashier filter.
    /// </summary>
    private static ReportDefinition Row(string requirement, ReportDimensions honours)
    {
        // The text keys below use the id's value, not the raw requirement string. Invariant
        // formatting keeps them the same under every culture.
        var id = ReportId.For(requirement);
        return new ReportDefinition(
            id, ReportFamily.Employee, View, Export,
            FormattableString.Invariant($"reports.staff.{id.Value}.name"),
            FormattableString.Invariant($"reports.staff.{id.Value}.description"),
            honours,
            typeof(ViewEmployeeReportOperation),
            null,
            true,
            null)
        {
            NarrowsToOwnRow = true
        };
    }
}
