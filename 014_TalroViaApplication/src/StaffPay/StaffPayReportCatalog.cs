/*
 * Declares the three Employee-family reports (attendance summary, pay register, advances and
 * loans) under fixed ids, each paired with its resource-key name and description, the operation
 * type that produces it, and one extra permission. The shared Row helper gives every definition
 * the same family view and export permissions.
 */
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Application.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The Employee family's report catalog: Attendance summary,
/// the Pay register and Advances &amp; loans. Each report's
/// name and description are resource keys.
/// </summary>
[EditionFeature(Feature.PayrollRace)]
public sealed class StaffPayReportCatalog : IReportFamilyCatalog
{
    public static readonly ReportId AttendanceSummary = ReportId.For("STF-RPT-001");
    public static readonly ReportId PayRegister = ReportId.For("STF-RPT-002");
    public static readonly ReportId AdvancesAndLoans = ReportId.For("STF-RPT-003");

    /// <summary>
    /// Matches only these three ids, so any other report id returns false.
    /// </summary>
    public static bool Owns(ReportId id) => id == AttendanceSummary || id == PayRegister || id == AdvancesAndLoans;

    public ReportFamily Family => ReportFamily.Employee;

    /// <summary>
    /// A new list is built on each read of this property.
    /// </summary>
    public IReadOnlyList<ReportDefinition> Definitions =>
    [
        Row(AttendanceSummary, "stf.report.stf-rpt-001.name", "stf.report.stf-rpt-001.description", typeof(ViewAttendanceSummaryReportOperation), Permissions.AttendanceMark),
        Row(PayRegister, "stf.report.stf-rpt-002.name", "stf.report.stf-rpt-002.description", typeof(ViewPayRegisterReportOperation), Permissions.PayView),
        Row(AdvancesAndLoans, "stf.report.stf-rpt-003.name", "stf.report.stf-rpt-003.description", typeof(ViewAdvancesAndLoansReportOperation), Permissions.PayView),
    ];

    /// <summary>
    /// Each definition also gets no dimensions and DeclaresNoDrill set to true, and the
    /// report-specific permission is added through AlsoRequires.
    /// </summary>
    private static ReportDefinition Row(ReportId id, string name, string description, Type operation, PermissionKey also) =>
        new(id, ReportFamily.Employee, ReportDefinition.PermissionFor(ReportFamily.Employee), ReportDefinition.ExportPermissionFor(ReportFamily.Employee),
            name, description, ReportDimensions.None, operation, DeclaresNoDrill: true) { AlsoRequires = also };
}
