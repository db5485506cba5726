/*
 * Fourteen constant keys, one for each line kind, plus For, which maps a PayLineKind to its key
 * through a switch. Any kind without an arm throws ArgumentOutOfRangeException. Adding a line kind
 * therefore needs both a new constant and a new arm in For.
 */
using TalroVia.Core.Editions;
namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>
/// The calculator's own fourteen line kinds as dotted keys, one per kind, so an editor or a report
/// turns a kind into a phrase in the shop's own language.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public static class PayLineKeys
{
    /// <summary>
    /// Every key is "staff.pay.line." followed by a lower-case name with underscores. Constants are
    /// copied into the code that uses them, so renaming one changes every lookup that uses that
    /// key.
    /// </summary>
    public const string Salary = "staff.pay.line.salary";
    public const string Absence = "staff.pay.line.absence";
    public const string Overtime = "staff.pay.line.overtime";
    public const string HolidayWork = "staff.pay.line.holiday_work";
    public const string DaysPresent = "staff.pay.line.days_present";
    public const string HalfDays = "staff.pay.line.half_days";
    public const string PaidLeave = "staff.pay.line.paid_leave";
    public const string PaidWeekOff = "staff.pay.line.paid_week_off";
    public const string PaidHoliday = "staff.pay.line.paid_holiday";
    public const string HoursWorked = "staff.pay.line.hours_worked";
    public const string HoursByStatus = "staff.pay.line.hours_by_status";
    public const string Correction = "staff.pay.line.correction";
    public const string NotBelowZero = "staff.pay.line.not_below_zero";
    /// <summary>
    /// Commission is the kind that PayCommission.Line produces and that PayCommissionEntry's
    /// documentation refers to.
    /// </summary>
    public const string Commission = "staff.pay.line.commission";

    /// <returns>The key for a kind</returns>
    public static string For(PayLineKind kind) => kind switch
    {
        PayLineKind.Salary => Salary,
        PayLineKind.Absence => Absence,
        PayLineKind.Overtime => Overtime,
        PayLineKind.HolidayWork => HolidayWork,
        PayLineKind.DaysPresent => DaysPresent,
        PayLineKind.HalfDays => HalfDays,
        PayLineKind.PaidLeave => PaidLeave,
        PayLineKind.PaidWeekOff => PaidWeekOff,
        PayLineKind.PaidHoliday => PaidHoliday,
        PayLineKind.HoursWorked => HoursWorked,
        PayLineKind.HoursByStatus => HoursByStatus,
        PayLineKind.Correction => Correction,
        PayLineKind.NotBelowZero => NotBelowZero,
        PayLineKind.Commission => Commission,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };
}
