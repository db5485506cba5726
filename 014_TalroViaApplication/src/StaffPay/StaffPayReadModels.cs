using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// A read of the staff model: the verdict the shell needs to say WHY nothing came back,
/// and — only alongside <see cref="StaffPayReadVerdict.Ok"/> — the data.
/// </summary>
[EditionFeature(Feature.Staff)]
public sealed record StaffPayView<T>(StaffPayReadVerdict Verdict, T Value)
    where T : class;

/// <summary>
/// The register cell the month grid paints.
/// </summary>
[EditionFeature(Feature.Staff)]
public sealed record AttendanceCell(
    DateOnly Day,
    AttendanceDayKind Kind,
    bool StatusIsDerived,
    int? Minutes,
    int? FirstInMinute,
    int? LastOutMinute,
    bool ExitMissing,
    bool HasNote);

/// <summary>The grid's footer.</summary>
[EditionFeature(Feature.Staff)]
public sealed record AttendanceTotals(
    int Present,
    int HalfDays,
    int Absent,
    int PaidLeave,
    int WeekOffs,
    int Holidays,
    int NotMarked,
    int Minutes,
    int MissingExits);
