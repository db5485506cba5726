using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// Everything the attendance page needs: the attendance reads and changes, the
/// actor, wording, formatting, clock and key sources.
/// </summary>
[EditionFeature(Feature.Payroll)]
public sealed record StaffAttendanceServices(
    ViewAttendanceTodayOperation ReadToday,
    ViewAttendanceRegisterOperation ReadRegister,
    ViewAttendanceDayOperation ReadDay,
    ViewMissingExitsOperation ReadMissingExits,
    ViewAttendanceFactsOperation ReadFacts,
    ViewDayPayEffectOperation ReadPayEffect,
    MarkAttendanceOperation MarkDay,
    MarkEveryonePresentOperation MarkEveryone,
    RecordPunchNowOperation ClockNow,
    SetDayTimesOperation SetTimes,
    IActorSource Actors,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    Func<DateOnly> Today,
    Func<Guid> NewKey,
    Func<DateTimeOffset> Now,
    Func<Guid, string> NameOf)
{
    /// <summary>
    /// Optional; without it, saved notices show only on the page.
    /// </summary>
    public INotifier? Notifier { get; init; }

    /// <summary>The shell's draft-leave guard: the page registers while it is shown,
    /// so a day panel with unsaved changes is asked about on leave. May be absent.</summary>
    public DraftLeaveGuard? DraftLeave { get; init; }
}
