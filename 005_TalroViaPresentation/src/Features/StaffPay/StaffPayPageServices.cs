using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// What the Staff Pay page needs, assembled in one place.
/// </summary>
[EditionFeature(Feature.Pay)]
public sealed record StaffPayPageServices(
    ViewPayListOperation ReadList,
    ViewPayEstimateOperation ReadEstimate,
    ViewPayslipOperation ReadPayslip,
    ViewPayRegisterOperation ReadRegister,
    MakePayslipOperation MakeAndPay,
    PayEveryoneOperation PayAll,
    PayOwedOperation PayOwed,
    VoidPayslipOperation VoidSlip,
    GiveAdvanceOperation Advance,
    GiveLoanOperation Loan,
    RepayLoanOperation Repay,
    ChangeInstalmentOperation Instalment,
    WriteOffOperation WriteOff,
    EnterOpeningBalancesOperation Opening,
    ViewAttendanceDayOperation ReadDay,
    SetDayTimesOperation SetTimes,
    IStaffPayPageSources Sources,
    IActorSource Actors,
    IPermissionSet Permissions,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    Currency Currency,
    Func<DateOnly> Today,
    Func<Guid> NewKey,
    Func<DayOfWeek> FirstDayOfWeek,
    FinalPayOperation FinalPay,
    ViewOpeningStateOperation OpeningState)
{
    /// <summary>How a paid slip gets printed and sent.</summary>
    public PayslipSharing? Sharing { get; init; }
    /// <summary>Where commissions are worked out.</summary>
    public IPayPageSurface? CommissionSurface { get; init; }
    /// <summary>Tells the person something went wrong.</summary>
    public INotifier? Notifier { get; init; }
}
