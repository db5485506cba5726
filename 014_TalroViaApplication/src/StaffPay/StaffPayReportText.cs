/*
 * Holds the text keys that the staff-pay reports are printed with: column headings, a total label,
 * summary tiles, a caption, notices, an unavailable message, and each report's name and
 * description. The values are const strings, so C# copies them into every assembly that reads
 * them, and a changed key only reaches a caller once that caller is rebuilt.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>The text keys the staff-pay reports are printed with</summary>
[EditionFeature(Feature.StaffAttendance)]
public static class StaffPayReportText
{
    /// <summary>
    /// Column heading keys all share the "stf.report.column." prefix and differ only in the final
    /// segment, so a new column key should follow that pattern.
    /// </summary>
    public const string Person = "stf.report.column.person";
    public const string Present = "stf.report.column.present";
    public const string HalfDays = "stf.report.column.half-days";
    public const string Absent = "stf.report.column.absent";
    public const string Leave = "stf.report.column.leave";
    public const string WeekOffs = "stf.report.column.week-offs";
    public const string Holidays = "stf.report.column.holidays";
    public const string Unmarked = "stf.report.column.unmarked";
    public const string Hours = "stf.report.column.hours";
    public const string MinutesLate = "stf.report.column.minutes-late";
    public const string Earned = "stf.report.column.earned";
    public const string Additions = "stf.report.column.additions";
    public const string Commission = "stf.report.column.commission";
    public const string Deductions = "stf.report.column.deductions";
    public const string Recovered = "stf.report.column.recovered";
    public const string Paid = "stf.report.column.paid";
    public const string Balance = "stf.report.column.balance";
    public const string Advance = "stf.report.column.advance";
    public const string Loan = "stf.report.column.loan";
    public const string Instalment = "stf.report.column.instalment";
    public const string Together = "stf.report.column.together";
    /// <summary>
    /// The total label sits directly under "stf.report.", not under the column prefix.
    /// </summary>
    public const string Total = "stf.report.total";
    /// <summary>
    /// Summary tile keys use the "stf.report.tile." prefix.
    /// </summary>
    public const string TilePeople = "stf.report.tile.people";
    public const string TilePresent = "stf.report.tile.present";
    public const string TileAbsent = "stf.report.tile.absent";
    public const string TileUnmarked = "stf.report.tile.unmarked";
    public const string TileWages = "stf.report.tile.wages";
    /// <summary>
    /// A caption key placed among the tile keys, with its own "stf.report.caption." prefix.
    /// </summary>
    public const string CaptionPayslips = "stf.report.caption.payslips";
    public const string TilePaid = "stf.report.tile.paid";
    public const string TileOwed = "stf.report.tile.owed";
    public const string TileAdvances = "stf.report.tile.advances";
    public const string TileLoans = "stf.report.tile.loans";
    public const string TileTogether = "stf.report.tile.together";
    /// <summary>
    /// Notice keys. The wage, owed and loan notices come in pairs, one "tie-" and one "differ-" key
    /// for each figure.
    /// </summary>
    public const string NoticeUnmarked = "stf.report.notice.unmarked";
    public const string NoticeRegisterBasis = "stf.report.notice.register-basis";
    public const string NoticeTieWages = "stf.report.notice.tie-wages";
    public const string NoticeDifferWages = "stf.report.notice.differ-wages";
    public const string NoticeTieOwed = "stf.report.notice.tie-owed";
    public const string NoticeDifferOwed = "stf.report.notice.differ-owed";
    public const string NoticeTieLoans = "stf.report.notice.tie-loans";
    public const string NoticeDifferLoans = "stf.report.notice.differ-loans";
    public const string NoticeAsAt = "stf.report.notice.as-at";
    public const string UnavailableClient = "stf.report.unavailable.client";
    /// <summary>
    /// Each report has a name key and a description key that share one report segment and differ
    /// only in their final part.
    /// </summary>
    public const string NameAttendance = "stf.report.stf-rpt-001.name";
    public const string DescriptionAttendance = "stf.report.stf-rpt-001.description";
    public const string NamePayRegister = "stf.report.stf-rpt-002.name";
    public const string DescriptionPayRegister = "stf.report.stf-rpt-002.description";
    public const string NameAdvancesAndLoans = "stf.report.stf-rpt-003.name";
    public const string DescriptionAdvancesAndLoans = "stf.report.stf-rpt-003.description";
}
