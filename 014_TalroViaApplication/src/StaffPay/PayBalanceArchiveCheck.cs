using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Reads the money side of a staff archive's entry conditions from the pay ledger. Three
/// things refuse the archive:
/// <list type="bullet">
/// <item>owed pay;</item>
/// <item>earned pay that has not been paid;</item>
/// <item>an advance or loan balance not covered by a final pay.</item>
/// </list>
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class PayBalanceArchiveCheck : IStaffArchiveCheck
{
    private readonly IPayLedgerReader ledger;
    private readonly StaffPayServices? services;
    private readonly PayslipPlanner? planner;

    public PayBalanceArchiveCheck(IPayLedgerReader ledger)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        this.ledger = ledger;
    }

    public PayBalanceArchiveCheck(IPayLedgerReader ledger, StaffPayServices services)
        : this(ledger)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        planner = new PayslipPlanner(services, ledger);
    }

    /// <summary>
    /// Checks the conditions in order and returns the first one that refuses the archive.
    /// <list type="number">
    /// <item>A positive owed balance refuses at once.</item>
    /// <item>Without the services, or for a person not on this register, nothing more is asked.</item>
    /// <item>For someone who earns on some basis, earned pay is read up to a limit: the final
    /// pay's day, else the profile's end, else today, and never past today. Any earnings,
    /// corrections, commission or held days found there refuse.</item>
    /// <item>An advance or loan balance refuses unless a final pay left at least that much.</item>
    /// </list>
    /// </summary>
    public StaffArchiveRefusal? Refusal(Guid userUid)
    {
        var balances = ledger.BalancesOf(userUid);
        // A negative owed balance does not refuse. Only an amount above zero counts as owed pay.
        if (!balances.Owed.IsZero && !balances.Owed.IsNegative)
            return StaffArchiveRefusal.OwedPay;
        // Built without the services, the check covers the ledger's owed balance alone.
        if (services is null || planner is null)
            return null;
        var earns = services.Users.Find(userUid);
        if (earns is null)
            return null;
        // A person who earns on no basis has no earned pay to settle.
        var earning = services.Profiles.StandingBases(userUid)
            .Any(basis => basis.Kind != PayBasisKind.EarnNothing);
        if (!earning)
            return null;

        var settled = ledger.FinalPayOf(userUid);
        var today = services.Today();
        // A final pay's last day takes priority over the profile's end. EndsOn holds a day number
        // and is turned into a date here.
        var through = settled is not null
            ? settled.LastDay
            : earns.EndsOn is { } endsOn ? DateOnly.FromDayNumber(endsOn) : today;
        // The limit is capped at today, so a future end date never reads days not yet worked.
        if (through > today)
            through = today;
        var planned = planner.Plan(userUid, through, includeNotMarkedDays: true);
        // A plan the planner refuses to make does not refuse the archive. Only a plan that exists
        // and still shows something unpaid does.
        if (planned.Plan is { } plan
            && (plan.Calculation.HasHeldDays
                || plan.Calculation.Earned.IsZero is false
                || plan.CorrectionsTotal.IsZero is false
                || plan.CommissionEntries.Count > 0))
            return StaffArchiveRefusal.EarnedNotPaid;

        // A final pay covers a balance only up to what it left. An advance or loan that grew past
        // that amount still refuses.
        if ((!balances.Advance.IsZero || !balances.Loan.IsZero)
            && (settled is null
                || balances.Advance > settled.AdvanceLeft
                || balances.Loan > settled.LoanLeft))
            return StaffArchiveRefusal.HoldsAdvanceOrLoan;
        return null;
    }
}
