// File owner: Staff Pay payslip generation. Reads the earned total and closing books from StaffPay only.
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Domain.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// What a printout covers, for a screen that may open away from this parent: the same
/// plan the generate would lay out, from the day after the person's last standing payslip
/// to the date, and for a commission-only parent the standing entries unpaid to the date.
/// The base-salary position comes from Staff attendance, so this needs Staff present.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class PayslipPlanner
{
    private readonly StaffPayServices services;
    private readonly IPayLedgerReader ledger;
    private readonly PayInputBuilder inputBuilder;

    public PayslipPlanner(StaffPayServices services, IPayLedgerReader ledger)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(ledger);
        this.services = services;
        this.ledger = ledger;
        this.inputBuilder = services.CreateInputBuilder();
    }

    /// <summary>
    /// Returns UnknownPerson both when the user is missing and when the input builder yields
    /// nothing; RangeEmpty and RangeInFuture are checked before any attendance is read.
    /// </summary>
    public PayPlanResult Plan(Guid staffUid, DateOnly to, bool includeNotMarkedDays = true)
    {
        User? person = services.Users.Find(staffUid);
        if (person is null)
            return new PayPlanResult(PayVerdict.UnknownPerson, null);

        IReadOnlyList<StandingPayslip> parked = ledger.StandingPayslips(staffUid);

        // No salaried basis but commission to declare: a books-only settlement, so the one
        // screen serves salaried and commission-only staff alike.
        PayBasisRecord? basis = services.Profiles.StandingBases(staffUid)
            .Where(b => b.Kind != PayBasisKind.None)
            .OrderBy(b => b.EffectiveFrom)
            .FirstOrDefault();
        // With no basis other than None the commission path takes over, starting the day after the
        // latest standing payslip's To date when there is one.
        if (basis is null)
            return PlanCommissionOnly(person, parked.Count == 0 ? null : parked.Max(p => p.To), to);

        // The point the person has been paid through (a rule of the Staff Pay design): their
        // parked payslip's To date, so the plan starts the day after it; otherwise on
        // appointment / their basis.
        DateOnly? paidThrough = parked.Count == 0 ? null : parked.Max(p => p.To);
        // With no parked payslip the plan starts on the later of the start day and the basis date.
        // Example: basis from day 100, StartsOn day 120, so from is day 120. A StartsOn at or
        // before the basis date leaves the basis date.
        DateOnly from = paidThrough is { } paid ? paid.AddDays(1) : (person.StartsOn is int starts && starts > basis.EffectiveFrom.DayNumber
            ? DateOnly.FromDayNumber(starts)
            : basis.EffectiveFrom);

        // Checked before the future test, so an empty range reports RangeEmpty even when the date
        // is also past today.
        if (to < from)
            return new PayPlanResult(PayVerdict.RangeEmpty, null);
        if (to > services.Today())
            return new PayPlanResult(PayVerdict.RangeInFuture, null);

        int firstNumber = ledger.BasisRowsThrough(staffUid, to);
        DateOnly? parkedFrom = parked.Count == 0 ? null : parked.Min(p => p.From);
        // The input is built from the earliest parked payslip, not from the plan start. The days
        // before the plan start feed the corrections below, and only days on or after it feed this
        // plan.
        DateOnly? formFrom = parkedFrom ?? from;

        // A departed person's record ends on their final payslip date: attendance is read
        // through it, so their cap days stop counting from that day on.
        FinalPayRecord? departure = person.Status == UserStatus.Terminated ? ledger.FinalPayOf(staffUid) : null;
        DateOnly? recordEnds = departure?.LastDay;

        // formFrom always holds a value here, because from always has one.
        PayInput? input = inputBuilder.Build(staffUid, formFrom!.Value, to, recordEnds);
        if (input is null)
            return new PayPlanResult(PayVerdict.UnknownPerson, null);
        var days = input.Days.Where(day => day.Day >= from).ToList();
        // The calculation runs before NotMarkedPaid is stamped onto the days below. The returned
        // days then carry the caller's choice, and the calculation gets that choice as its own
        // argument.
        PayCalculation calc = PayCalculator.Calculate(input.Profile, input.Rules, from, to, days, ledger.EarlierShares(staffUid), includeNotMarkedDays);
        days = days.Select(day => day with { NotMarkedPaid = includeNotMarkedDays }).ToList();

        // Eligible days already covered by an issued slip belong to the books, not to a
        // regeneration.
        var eligible = input.Days.Where(day => day.Day < from).ToList();
        IReadOnlyList<PayLine> carry = PayCalculator.Corrections(input.Profile, input.Rules, eligible);
        var correctedDates = new HashSet<DateOnly>();
        // A correction line is matched back to a day by its From date, so several lines sharing a
        // date mark that day only once.
        foreach (DateOnly key in carry.Select(line => line.From))
            correctedDates.Add(key);
        var corrected = eligible
            .Where(day => correctedDates.Contains(day.Day))
            .Select(day => day with { AsPaid = null, NotMarkedPaid = PayCalculator.NotMarkedWasPaid(input.Profile, day.AsPaid) })
            .ToList();

        PayBalances balances = ledger.BalancesOf(staffUid);
        IReadOnlyList<LoanStanding> loans = ledger.OutstandingLoans(staffUid);
        // The instalment is priced in the currency of the earned total, so loans in other
        // currencies are handed over in that currency.
        Money instalment = LoanAllocations.DefaultInstalment(loans, calc.Earned.Currency);
        PayBasis? effectiveBasis = input.Profile.BasisOn(to);
        // Only a paid basis as at the plan end yields a payslip basis; an unpaid basis or none
        // leaves it null.
        PayslipBasis? attendanceBasis = effectiveBasis is { IsPaid: true }
            ? new PayslipBasis(effectiveBasis.Kind, effectiveBasis.Amount, effectiveBasis.EffectiveFrom,
                input.Profile.OvertimeMultiplier, input.Profile.OvertimeAmountPerHour)
            : null;

        // Standing commission entries unpaid to the date contribute their line in the same
        // pass (PayCommission owns the shape).
        var entries = services.Commission?.Unsettled(staffUid, to) ?? [];
        return new PayPlanResult(null, new PayPlan(
            person, input.Name, from, to, paidThrough, calc, carry, days, corrected,
            balances, instalment, firstNumber, loans, attendanceBasis)
        {
            CommissionEntries = entries,
            Commission = PayCommission.Line(entries, from, to, calc.Earned.Currency),
        });
    }

    /// <summary>
    /// A commission-only parent's settlement: no salary maths, just the standing entries
    /// unpaid to the date and the books' position. PayLedger prices and numbers it, saves it,
    /// and carries no payslip (RecordsCommissionPayment); the books invariant balances by
    /// construction (earned 0, deducted 0, settled = the same sum).
    /// </summary>
    private PayPlanResult PlanCommissionOnly(User person, DateOnly? paidThrough, DateOnly to)
    {
        var entries = services.Commission?.Unsettled(person.Uid, to) ?? [];
        // Totals are summed in scaled units as a long. A zero or negative net total counts as
        // nothing to pay, the same as having no entries.
        long total = entries.Sum(entry => entry.Amount.ScaledUnits);
        if (entries.Count == 0 || total <= 0)
            return new PayPlanResult(PayVerdict.NotPaid, null);

        // With no earlier payslip the window starts on the earliest entry's business day.
        DateOnly windowFrom = paidThrough is { } through ? through.AddDays(1) : entries.Min(entry => entry.BusinessDay);
        if (to < windowFrom)
            return new PayPlanResult(PayVerdict.RangeEmpty, null);
        if (to > services.Today())
            return new PayPlanResult(PayVerdict.RangeInFuture, null);

        // The currency is taken from the first entry; entries is never empty here because of the
        // check above.
        Money earned = Money.Zero(entries[0].Amount.Currency);
        PayCalculation calc = new([], [], [], earned);
        IReadOnlyList<LoanStanding> loans = ledger.OutstandingLoans(person.Uid);
        return new PayPlanResult(null, new PayPlan(
            person, PayInputBuilder.NameOf(person), windowFrom, to, paidThrough, calc,
            [], [], [], ledger.BalancesOf(person.Uid),
            LoanAllocations.DefaultInstalment(loans, earned.Currency),
            ledger.BasisRowsThrough(person.Uid, to), loans)
        {
            CommissionEntries = entries,
            Commission = PayCommission.Line(entries, windowFrom, to, earned.Currency),
        });
    }
}
