using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>A report read: the verdict first, and the report once cleared.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record StaffPayReportView<T>(StaffPayReportVerdict Verdict, T? Value) where T : class;

/// <summary>A wage report request for the named range of days.</summary>
[EditionFeature(Feature.StaffPay)]
public readonly record struct StaffPayReportRequest(ReportRange Range);

/// <summary>One person's line in the attendance summary.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record AttendanceSummaryRow(Guid StaffUid, string Name, AttendanceTotals Totals, int MinutesLate);

/// <summary>A person-by-person attendance summary over a range, with the grand totals and the minutes late.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record AttendanceSummaryReport(
    ReportRange Range,
    IReadOnlyList<AttendanceSummaryRow> Rows,
    AttendanceTotals Total,
    int MinutesLate);

/// <summary>One person's line in the pay register.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record PayRegisterRow(string Name, PayRegisterLine Line);
