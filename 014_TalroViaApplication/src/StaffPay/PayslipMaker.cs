/*
 * Makes a payslip for one staff member and returns the store's outcome. Cheap checks on the
 * request come first: amounts, lines, whether the person exists, and self-pay. Next comes the
 * replay lookup, then the paying account, the period plan, the settlement, and funds on the
 * account, with the first refusal deciding the answer. Only when the document store applies the
 * write are audit entries written: one for the payslip and, when the store reports a payment, a
 * second one for it.
 */
using System.Runtime.CompilerServices;
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.StaffPay;

/// <summary>Pays a person: plans the period, applies additions and deductions, settles
/// advances, loan and what is paid now, then hands it all to the store and audits it.</summary>
[EditionFeature(Feature.Payslips)]
internal sealed class PayslipMaker
{
    /// <summary>
    /// Every field is set once by the constructor. cfn is the currency all sums are checked against
    /// and the currency zero sums are built in. cfp is only called when an own-pay refusal is
    /// audited, so the register identity is read at that moment.
    /// </summary>
    private readonly StaffPayServices cfg;
    private readonly IPayLedgerReader cfh;
    private readonly PayslipPlanner cfi;
    private readonly IPayDocumentStore cfj;
    private readonly IFinancialAccountStore cfk;
    private readonly PayAuditor cfl;
    private readonly IAuditWriter cfm;
    private readonly Currency cfn;
    private readonly Guid cfo;
    private readonly Func<Guid?> cfp;

    public PayslipMaker(
        StaffPayServices services, IPayLedgerReader ledger, PayslipPlanner planner,
        IPayDocumentStore store, IFinancialAccountStore accounts, PayAuditor auditor,
        IAuditWriter audit, Currency currency, Guid branchUid, Func<Guid?> registerUid)
    {
        cfg = services;
        cfh = ledger;
        cfi = planner;
        cfj = store;
        cfk = accounts;
        cfl = auditor;
        cfm = audit;
        cfn = currency;
        cfo = branchUid;
        cfp = registerUid;
    }

    /// <summary>A named account carries what is paid now; without one nothing may be paid
    /// now.</summary>
    public async Task<PayOutcome> MakeAsync(
        UserActor actor, MakePayslip request, CancellationToken cancellationToken)
    {
        if (!ValidAmounts(request))
        {
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        }

        if (!ValidLines(request.Additions) || !ValidLines(request.Deductions))
        {
            return PayOutcome.Refused(PayVerdict.InvalidLine);
        }

        if (cfg.Users.Find(request.StaffUid) is null)
        {
            return PayOutcome.Refused(PayVerdict.UnknownPerson);
        }

        // Self-pay is refused before the replay lookup, so a retried own-pay request is refused
        // and audited again rather than replayed.
        if (StaffPayOwn.IsRefused(cfg, actor, request.StaffUid))
        {
            await StaffPayOwn.AuditRefusalAsync(
                cfm, actor, AuditEntityType.Payslip, cfo, cfp(), cancellationToken).ConfigureAwait(false);
            return PayOutcome.Refused(PayVerdict.OwnPay);
        }

        // Keyed on the request identity: a transport drop after the store committed must ask
        // again and get this answer.
        var prior = cfh.PayslipOfRequest(request.RequestUid);
        if (prior is not null)
        {
            var (priorUid, priorNumber) = prior.Value;
            // A replayed outcome carries only the earlier payslip's identity and number. Its
            // settlement, balances and payment fields are empty, null or zero.
            return new PayOutcome(PayVerdict.Replayed, priorUid, priorNumber, Guid.Empty,
                string.Empty, null, null, null, 0, null);
        }

        FinancialAccount? account = null;
        // With an account, PayNow passes on unchanged, even when it is null. Without one, a
        // non-zero PayNow is refused, and a null or zero PayNow becomes an explicit zero.
        if (request.AccountUid is { } accountUid)
        {
            // An account that is missing or disabled cannot carry the payment.
            account = PayChecks.UsableAccount(cfk, accountUid);
            if (account is null)
            {
                return PayOutcome.Refused(PayVerdict.UnknownAccount);
            }
        }
        else if (request.PayNow is { IsZero: false })
        {
            return PayOutcome.Refused(PayVerdict.AccountRequired);
        }
        else
        {
            // No account: nothing is paid now.
            request = request with { PayNow = Money.Zero(cfn) };
        }

        var planned = cfi.Plan(request.StaffUid, request.To, request.IncludeNotMarkedDays);
        if (planned.Refusal is { } marked)
        {
            return PayOutcome.Refused(marked);
        }

        // A plan is expected whenever the planner gives no refusal.
        var plan = planned.Plan!;
        if (plan.Calculation.HasHeldDays)
        {
            return PayOutcome.Refused(PayVerdict.HeldDays);
        }

        // Line amounts are always positive, so deductions are subtracted here. For example, earned
        // since 1000 with additions of 50 and 25 and a deduction of 30 gives 1045.
        var earned = plan.EarnedSince + Sum(request.Additions) - Sum(request.Deductions);
        if (PaySettlements.Resolve(earned, plan.Balances, plan.Loans,
                request.RecoverAdvance, request.LoanInstalment, request.PayNow,
                out var settlement) is { } refused)
        {
            return PayOutcome.Refused(refused);
        }

        // The funds check uses the settled PaidNow, not the requested figure. A zero payment skips
        // the balance lookup.
        if (account is not null)
        {
            // What is paid now has to be on the account.
            if (!settlement.PaidNow.IsZero && cfk.BalanceOf(account) < settlement.PaidNow)
            {
                return PayOutcome.Refused(PayVerdict.InsufficientFunds);
            }
        }

        var outcome = cfj.MakePayslip(new PayslipWrite(
            request, plan.Name, plan.From, plan.Calculation,
            plan.Corrections, plan.RangeDays, plan.CorrectedDays, account, actor.UserUid,
            plan.ObservedBasisRows, plan.Basis, plan.CommissionEntries));
        // The store can still refuse. Its outcome then goes back untouched and nothing is audited.
        if (!outcome.Applied)
        {
            return outcome;
        }

        // An applied outcome is expected to carry its settlement.
        var made = outcome.Settlement!;

        var auditor = cfl;
        var action = AuditAction.PayslipMade;
        var entityType = AuditEntityType.Payslip;
        var entityUid = outcome.Uid;
        var userUid = actor.UserUid;
        var before = PayAuditor.Balances(request.StaffUid, outcome.BalancesBefore);
        // Money is logged as integer scaled units, which is what the e4 suffix marks, and dates as
        // yyyy-MM-dd. Formatting is invariant so the entry reads the same on every locale. A
        // missing commission is logged as 0, the not-marked flag as 1 or 0, and the last field
        // counts the plan's tick days.
        var format = "{0};payslip={1};from={2:yyyy-MM-dd};to={3:yyyy-MM-dd};net_e4={4};recovered_e4={5};instalment_e4={6};commission_e4={7};commission_entries={8};not_marked_days_included={9};not_marked_days={10}";
        await auditor.WriteAsync(action, entityType, entityUid, userUid, before,
            FormattableString.Invariant(FormattableStringFactory.Create(
                format,
                PayAuditor.Balances(request.StaffUid, outcome.Balances), outcome.DocumentNumber,
                plan.From, request.To, made.Net.ScaledUnits, made.Recovered.ScaledUnits,
                made.Instalment.ScaledUnits, (outcome.CommissionAmount ?? Money.Zero(cfn)).ScaledUnits,
                outcome.CommissionEntries,
                plan.Calculation.IncludedNotMarkedDays ? 1 : 0, plan.Calculation.TickDays.Count)),
            string.Empty, cancellationToken).ConfigureAwait(false);

        // A payment leaving an account is audited on its own.
        if (outcome.PaymentUid != Guid.Empty)
        {
            // A payment identity implies a named account, because without one PayNow was forced to
            // zero. This entry reuses the same before and after balances as the payslip entry.
            await cfl.WriteAsync(
                AuditAction.StaffPaymentMade, AuditEntityType.Payslip, outcome.PaymentUid,
                actor.UserUid,
                PayAuditor.Balances(request.StaffUid, outcome.BalancesBefore),
                FormattableString.Invariant(FormattableStringFactory.Create(
                    "{0};payment={1};account={2:D};paid_e4={3};toward_owed_e4={4};became_advance_e4={5}",
                    PayAuditor.Balances(request.StaffUid, outcome.Balances), outcome.PaymentNumber, account!.Uid,
                    made.PaidNow.ScaledUnits, made.PaidTowardOwed.ScaledUnits,
                    made.BecameAdvance.ScaledUnits)),
                string.Empty, cancellationToken).ConfigureAwait(false);
        }
        return outcome;
    }

    /// <summary>Every sum on the document must be in the currency the paying branch prices in;
    /// a sum in another currency is refused rather than converted.</summary>
    private bool ValidAmounts(MakePayslip request)
        => (request.RecoverAdvance is not { } advance
                || PayChecks.IsAmount(advance, cfn))
            && (request.LoanInstalment is not { } instalment
                || PayChecks.IsAmount(instalment, cfn))
            && (request.PayNow is not { } payNow || PayChecks.IsAmount(payNow, cfn));

    /// <summary>
    /// An empty list passes. A label must not be blank and, once trimmed, must be at most 200
    /// characters. A null note counts as empty, and a trimmed note is limited to 200 characters.
    /// Each amount must be positive and in the branch currency.
    /// </summary>
    private bool ValidLines(IReadOnlyList<PayLineInput> lines)
        => lines.All(line =>
            !string.IsNullOrWhiteSpace(line.Label) && line.Label.Trim().Length <= 200
            && (line.Note ?? string.Empty).Trim().Length <= 200
            && PayChecks.IsPositive(line.Amount, cfn));

    /// <summary>
    /// An empty list sums to zero in the branch currency. ValidLines has already checked the
    /// currency of every amount before this runs.
    /// </summary>
    private Money Sum(IReadOnlyList<PayLineInput> lines)
    {
        var total = Money.Zero(cfn);
        foreach (var line in lines)
        {
            total += line.Amount;
        }
        return total;
    }
}
