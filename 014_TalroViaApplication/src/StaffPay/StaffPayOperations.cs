/*
 * Gathers the staff attendance and pay operations into one object that callers take whole. The
 * constructor receives the shared services and each attendance, pay-setup, holiday and view
 * operation, and exposes each as a get-only property. Every argument is null-checked at
 * construction, so a missing dependency fails there rather than at first use. One pay input
 * builder is made from the services and kept for the object's lifetime.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>The whole Staff &amp; Pay surface, in one place.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class StaffPayOperations(
    StaffPayServices services,
    MarkAttendanceOperation markDay,
    MarkEveryonePresentOperation markEveryone,
    RecordPunchNowOperation clockNow,
    SetDayTimesOperation setTimes,
    SetPayBasisOperation setBasis,
    SetPayProfileOperation setProfile,
    SetPayRulesOperation setRules,
    AddHolidayOperation newHoliday,
    RemoveHolidayOperation dropHoliday,
    ViewAttendanceTodayOperation today,
    ViewAttendanceRegisterOperation register,
    ViewAttendanceDayOperation day,
    ViewMissingExitsOperation missingExits,
    ViewPaySetupOperation paySetup,
    ViewPayRulesOperation payRules)
{
    /// <summary>
    /// Property initializers run in declaration order, so this check runs before InputBuilder calls
    /// services.CreateInputBuilder(). A null services therefore raises ArgumentNullException naming
    /// services rather than a NullReferenceException, and moving InputBuilder above this line would
    /// lose that.
    /// </summary>
    public StaffPayServices Services { get; } = services ?? throw new ArgumentNullException(nameof(services));

    /// <summary>The input builder, created once from the services.</summary>
    public PayInputBuilder InputBuilder { get; } = services.CreateInputBuilder();

    /// <summary>
    /// The Mark, Record, Set, Add and Remove operations come first, then the View operations, each
    /// stored as given.
    /// </summary>
    public MarkAttendanceOperation MarkDay { get; } = markDay ?? throw new ArgumentNullException(nameof(markDay));

    public MarkEveryonePresentOperation MarkEveryone { get; } = markEveryone ?? throw new ArgumentNullException(nameof(markEveryone));

    public RecordPunchNowOperation ClockNow { get; } = clockNow ?? throw new ArgumentNullException(nameof(clockNow));

    public SetDayTimesOperation SetTimes { get; } = setTimes ?? throw new ArgumentNullException(nameof(setTimes));

    public SetPayBasisOperation SetBasis { get; } = setBasis ?? throw new ArgumentNullException(nameof(setBasis));

    public SetPayProfileOperation SetProfile { get; } = setProfile ?? throw new ArgumentNullException(nameof(setProfile));

    public SetPayRulesOperation SetRules { get; } = setRules ?? throw new ArgumentNullException(nameof(setRules));

    public AddHolidayOperation NewHoliday { get; } = newHoliday ?? throw new ArgumentNullException(nameof(newHoliday));

    public RemoveHolidayOperation DropHoliday { get; } = dropHoliday ?? throw new ArgumentNullException(nameof(dropHoliday));

    public ViewAttendanceTodayOperation Today { get; } = today ?? throw new ArgumentNullException(nameof(today));

    public ViewAttendanceRegisterOperation Register { get; } = register ?? throw new ArgumentNullException(nameof(register));

    public ViewAttendanceDayOperation Day { get; } = day ?? throw new ArgumentNullException(nameof(day));

    public ViewMissingExitsOperation MissingExits { get; } = missingExits ?? throw new ArgumentNullException(nameof(missingExits));

    public ViewPaySetupOperation PaySetup { get; } = paySetup ?? throw new ArgumentNullException(nameof(paySetup));

    /// <summary>
    /// Adding an operation takes a new constructor parameter plus a matching null-checked property
    /// like these.
    /// </summary>
    public ViewPayRulesOperation PayRules { get; } = payRules ?? throw new ArgumentNullException(nameof(payRules));
}
