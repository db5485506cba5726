using TalroVia.Core.Editions;

namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>
/// One calendar day as pay needs it. A terminal-free projection handed over from People's
/// attendance: a calculation reads these, never an attendance triple, so this module never reads
/// attendance. <see cref="Status"/> is the recorded day, or absent while something else stands for
/// the day (<see cref="IsWeekOff"/>, <see cref="IsHoliday"/>).
/// </summary>
[EditionFeature(Feature.BasicPayroll)]
public sealed record DayFact(
    DateOnly Day,
    DayStatus? Status = null,
    int? Minutes = null,
    bool ExitMissing = false,
    bool IsWeekOff = false,
    bool IsHoliday = false,
    DayFact? AsPaid = null,
    bool? NotMarkedPaid = null)
{
    /// <summary>The same calendar day read as if marked <see cref="DayStatus.Paid"/>, or this day when there is none.</summary>
    public DayFact AsPaidOrSelf() => AsPaid ?? this;

    /// <summary>True when nothing stands for the day: no record, no week off, no holiday.</summary>
    public bool IsNotMarked => Status is null && !IsWeekOff && !IsHoliday;
}
