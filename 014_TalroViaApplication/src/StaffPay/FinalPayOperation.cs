/*
 * Settles a person's final pay up to a last day after a chain of checks on the person, a repeated
 * request, the amounts and lines, the last day, write-off permission and reason, and the account.
 * PayslipPlanner prices the earnings to that day, and PaySettlements.Resolve nets them with the
 * extra lines, any advance recovery and any loan instalment. When there is nothing to plan, the
 * owed balance is paid instead. One FinalPayWrite then goes to the store. Audit entries are
 * written only after the store reports the write as applied, using the balances read before any
 * change.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Writes a person's final pay. What they are owed up to a day is settled, with the slip
/// and the payment written together. Any advance or loan still held is either recovered
/// from what is owed or written off.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class FinalPayOperation(
    StaffPayServices services, IPayLedgerReader ledger, IPayDocumentStore store,
    IFinancialAccountStore accounts, Currency currency,
    IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
    : GuardedOperation<FinalPay, PayOutcome>(audit, branchUid, registerUid)
{
    /// <summary>
    /// The null checks run at construction, so a missing dependency fails when the operation is
    /// built rather than when it runs.
    /// </summary>
    private readonly StaffPayServices services = services
        ?? throw new ArgumentNullException(nameof(services));
    private readonly IPayLedgerReader ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
    /// <summary>
    /// The planner and the auditor are built from the same services, ledger and audit writer that
    /// the rest of the class uses.
    /// </summary>
    private readonly PayslipPlanner planner = new(services, ledger);
    private readonly IPayDocumentStore store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly IFinancialAccountStore accounts = accounts
        ?? throw new ArgumentNullException(nameof(accounts));
    private readonly PayAuditor auditor = new(audit, branchUid, registerUid);

    protected override async Task<PayOutcome> ExecuteAsync(
        UserActor actor, FinalPay request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // The tuple carries either a refusal or the person. A refusal is returned unchanged, and
        // the person is used later only for the name sent with the write.
        var (refusal, person) = await PayChecks.PersonAsync(
            services, branchRole, audit, AuditEntityType.Payslip, branchUid, registerUid, actor,
            request.StaffUid, cancellationToken).ConfigureAwait(false);
        if (refusal is { } personRefusal)
            return PayOutcome.Refused(personRefusal);

        // A repeat of a stored final pay names its slip.
        if (ledger.FinalPayOfRequest(request.RequestUid) is { } replayedUid)
            return new PayOutcome(
                PayVerdict.Replayed, replayedUid, string.Empty, Guid.Empty, string.Empty,
                null, null, null, 0);

        // Enum.IsDefined refuses a choice value cast from an integer outside the FinalPayChoice
        // members, and reports it under the same verdict as a bad amount.
        if (!Enum.IsDefined(request.AdvanceChoice) || !Enum.IsDefined(request.LoanChoice))
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        if (!ValidAmounts(request))
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        if (!ValidLines(request.Additions) || !ValidLines(request.Deductions))
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        // The last day may be today but not later.
        if (request.LastDay > services.Today())
            return PayOutcome.Refused(PayVerdict.RangeInFuture);

        // These balances are read before anything is written. They become the before value in
        // every audit entry and the amount paid when there are no earnings to plan.
        var before = ledger.BalancesOf(request.StaffUid);
        // Writing off either balance needs PayAdvance on top of the PayPay permission that the
        // base class requires.
        var writesOff = request.AdvanceChoice == FinalPayChoice.WriteOff
            || request.LoanChoice == FinalPayChoice.WriteOff;
        if (writesOff && !actor.Permissions.Has(Permissions.PayAdvance))
        {
            // The refused attempt is recorded with the missing permission's name before the
            // refusal is returned.
            await RefuseAttemptAsync(actor, Permissions.PayAdvance, cancellationToken).ConfigureAwait(false);
            return PayOutcome.Refused(PayVerdict.PartNotPermitted);
        }

        // A null reason becomes an empty string and is trimmed. The 200-character limit applies
        // even when nothing is written off, and this trimmed text is what gets stored.
        var reason = (request.WriteOffReason ?? string.Empty).Trim();
        if (writesOff && reason.Length == 0)
            return PayOutcome.Refused(PayVerdict.ReasonRequired);
        if (reason.Length > 200)
            return PayOutcome.Refused(PayVerdict.NoteTooLong);

        // An account is optional at this point and is required only further down, when something
        // is actually paid out.
        FinancialAccount? account = null;
        if (request.AccountUid is { } accountUid)
        {
            account = PayChecks.UsableAccount(accounts, accountUid);
            if (account is null)
                return PayOutcome.Refused(PayVerdict.UnknownAccount);
        }

        // The archive check plans with includeNotMarkedDays set to true as well, so both look at
        // the same days.
        var planned = planner.Plan(request.StaffUid, request.LastDay, includeNotMarkedDays: true);
        // The write stays null when there is no plan, and the store then receives the final pay
        // with no slip.
        PayslipWrite? write = null;
        Money paidNow;
        if (planned.Plan is { } plan)
        {
            // A held day refuses the slip.
            if (plan.Calculation.HasHeldDays)
                return PayOutcome.Refused(PayVerdict.HeldDays);

            // The earnings, the extra lines and the balances settle together. A refusal
            // from the settlement stands as the outcome.
            var settlementRefusal = PaySettlements.Resolve(
                plan.EarnedSince + Sum(request.Additions) - Sum(request.Deductions),
                plan.Balances, plan.Loans, request.RecoverAdvance, request.LoanInstalment, null,
                out var settlement);
            // When Resolve returns no refusal it has filled settlement, which is why the
            // null-forgiving operator is used below. For example, earnings of 1000 with 50 in
            // additions and 30 in deductions are settled as 1020.
            if (settlementRefusal is { } verdict)
                return PayOutcome.Refused(verdict);

            paidNow = settlement!.PaidNow;
            // The slip's key comes from the request and the person together, so the same request
            // names the same slip.
            write = new PayslipWrite(
                new MakePayslip(
                    request.StaffUid, request.LastDay, StaffPayKeys.ForPerson(request.RequestUid, request.StaffUid))
                {
                    Additions = request.Additions,
                    Deductions = request.Deductions,
                    RecoverAdvance = request.RecoverAdvance,
                    LoanInstalment = request.LoanInstalment,
                    PayNow = null,
                    AccountUid = account?.Uid,
                },
                plan.Name, plan.From, plan.Calculation, plan.Corrections, plan.RangeDays,
                plan.CorrectedDays, account, actor.UserUid,
                plan.ObservedBasisRows, plan.Basis, plan.CommissionEntries);
        }
        else if (planned.Refusal is { } refused
            && (refused == PayVerdict.RangeEmpty || refused == PayVerdict.NotPaid))
        {
            // With no earnings to plan, only the owed balance is paid.
            paidNow = before.Owed;
        }
        else
        {
            // Any other refusal from the planner passes through unchanged, and a missing refusal
            // is reported as UnknownPerson.
            return PayOutcome.Refused(planned.Refusal ?? PayVerdict.UnknownPerson);
        }

        // Anything paid out needs an account that can cover it.
        if (!paidNow.IsZero)
        {
            if (account is null)
                return PayOutcome.Refused(PayVerdict.AccountRequired);
            // An equal balance is enough. With 500 in the account, paying 500 passes and paying
            // 501 is refused.
            if (accounts.BalanceOf(account) < paidNow)
                return PayOutcome.Refused(PayVerdict.InsufficientFunds);
        }

        // The request is copied with the trimmed reason in place of the text that was sent.
        var outcome = store.FinalPay(new FinalPayWrite(
            request with { WriteOffReason = reason },
            PayInputBuilder.NameOf(person), write, account, actor.UserUid));
        // A write that was not applied returns its outcome without any audit entries.
        if (!outcome.Applied)
            return outcome;

        await WriteAuditAsync(actor, request, reason, outcome, account, before, cancellationToken).ConfigureAwait(false);
        return outcome;
    }

    /// <summary>
    /// The base class requires PayPay on every call. The operation is blocked while locked, and
    /// refused attempts are recorded against the payslip entity.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;

    protected override PermissionKey RequiredPermission => Permissions.PayPay;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    /// <summary>
    /// Records the slip, the payment, each write-off and the completion in the audit trail.
    /// </summary>
    private async Task WriteAuditAsync(
        UserActor actor, FinalPay request, string reason, PayOutcome outcome,
        FinancialAccount? account, PayBalances before, CancellationToken cancellationToken)
    {
        var staff = request.StaffUid;
        // With no settlement, owed is taken as paid down to zero and the advance and loan stay as
        // they were, matching the path that pays before.Owed.
        var afterPay = outcome.Settlement?.After
            ?? new PayBalances(Money.Zero(currency), before.Advance, before.Loan);
        // The slip entry is written only when the store returned a document number together with a
        // settlement. Amounts are logged as the Money's scaled units under the _e4 keys, and the
        // invariant culture keeps dates and numbers independent of the thread's culture.
        if (outcome.DocumentNumber.Length > 0 && outcome.Settlement is { } settlement)
            await auditor.WriteAsync(
                AuditAction.PayslipMade, AuditEntityType.Payslip, outcome.Uid, actor.UserUid,
                PayAuditor.Balances(staff, before),
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{PayAuditor.Balances(staff, afterPay)};payslip={outcome.DocumentNumber};"
                    + $"to={request.LastDay:yyyy-MM-dd};net_e4={settlement.Net.ScaledUnits};"
                    + $"recovered_e4={settlement.Recovered.ScaledUnits};"
                    + $"instalment_e4={settlement.Instalment.ScaledUnits};"
                    + $"commission_e4={(outcome.CommissionAmount ?? Money.Zero(currency)).ScaledUnits};"
                    + $"commission_entries={outcome.CommissionEntries};final=1"),
                string.Empty, cancellationToken).ConfigureAwait(false);
        // The paid amount falls back to before.Owed, the same value paidNow took when there was no
        // plan.
        if (outcome.PaymentUid != Guid.Empty)
            await auditor.WriteAsync(
                AuditAction.StaffPaymentMade, AuditEntityType.Payslip, outcome.PaymentUid,
                actor.UserUid, PayAuditor.Balances(staff, before),
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{PayAuditor.Balances(staff, afterPay)};payment={outcome.PaymentNumber};"
                    + $"account={account?.Uid:D};paid_e4={(outcome.Settlement?.PaidNow ?? before.Owed).ScaledUnits};final=1"),
                string.Empty, cancellationToken).ConfigureAwait(false);

        // Write-offs are measured after the settlement, so a recovered part is not counted twice.
        // For example, an advance of 300 with 100 recovered logs 200 written off and an advance of
        // 0 after it.
        var advanceHeld = afterPay.Advance;
        var loanHeld = afterPay.Loan;
        // A choice to write off a balance that is already zero writes no entry.
        if (request.AdvanceChoice == FinalPayChoice.WriteOff && !advanceHeld.IsZero)
            await auditor.WriteAsync(
                AuditAction.StaffBalanceWrittenOff, AuditEntityType.StaffAdvance, outcome.Uid, actor.UserUid,
                PayAuditor.Balances(staff, afterPay),
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"staff={staff:D};owed_e4={afterPay.Owed.ScaledUnits};"
                    + $"advance_e4=0;loan_e4={afterPay.Loan.ScaledUnits};kind=advance;"
                    + $"amount_e4={advanceHeld.ScaledUnits};final=1"),
                reason, cancellationToken).ConfigureAwait(false);
        if (request.LoanChoice == FinalPayChoice.WriteOff && !loanHeld.IsZero)
            await auditor.WriteAsync(
                AuditAction.StaffBalanceWrittenOff, AuditEntityType.StaffAdvance, outcome.Uid, actor.UserUid,
                PayAuditor.Balances(staff, afterPay),
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"staff={staff:D};owed_e4={afterPay.Owed.ScaledUnits};"
                    + $"advance_e4={afterPay.Advance.ScaledUnits};loan_e4=0;kind=loan;"
                    + $"amount_e4={loanHeld.ScaledUnits};final=1"),
                reason, cancellationToken).ConfigureAwait(false);

        // The completion entry is always written. Its after value is the outcome's balances, and
        // each balance is marked none, written_off or left_owed.
        await auditor.WriteAsync(
            AuditAction.StaffFinalPayMade, AuditEntityType.Payslip, outcome.Uid, actor.UserUid,
            PayAuditor.Balances(staff, before),
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{PayAuditor.Balances(staff, outcome.Balances)};"
                + $"last_day={request.LastDay:yyyy-MM-dd};"
                + $"advance={(advanceHeld.IsZero ? "none" : request.AdvanceChoice == FinalPayChoice.WriteOff ? "written_off" : "left_owed")};"
                + $"loan={(loanHeld.IsZero ? "none" : request.LoanChoice == FinalPayChoice.WriteOff ? "written_off" : "left_owed")}"),
            reason, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The refusal entry has no before value, and its after value is the name of the missing
    /// permission.
    /// </summary>
    private Task RefuseAttemptAsync(
        UserActor actor, PermissionKey missing, CancellationToken cancellationToken)
        => audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.OperationRefused,
            EntityType = AuditEntityType.Payslip,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid(),
            BeforeValue = AuditValue.Absent,
            AfterValue = AuditValue.FromText(missing.Name),
        }, cancellationToken);

    /// <summary>
    /// The recovery and instalment amounts, when given, must be valid amounts in the
    /// register's currency.
    /// </summary>
    private bool ValidAmounts(FinalPay request)
        => (request.RecoverAdvance is not { } recover || PayChecks.IsAmount(recover, currency))
            && (request.LoanInstalment is not { } instalment || PayChecks.IsAmount(instalment, currency));

    /// <summary>
    /// Every additional line must meet four checks. The label is nonblank and at most 200
    /// characters. The note is at most 200 characters. The amount is positive and in the
    /// register's currency.
    /// </summary>
    private bool ValidLines(IReadOnlyList<PayLineInput> lines)
        => lines.All(line => !string.IsNullOrWhiteSpace(line.Label)
            && line.Label.Trim().Length <= 200
            && (line.Note ?? string.Empty).Trim().Length <= 200
            && PayChecks.IsPositive(line.Amount, currency));

    /// <summary>The exact sum, in the register's money currency.</summary>
    private Money Sum(IReadOnlyList<PayLineInput> lines)
    {
        // Starting from zero in the register's currency means an empty list sums to zero.
        // ValidLines has already checked that each amount is positive and in this currency.
        var total = Money.Zero(currency);
        // Lines of 50 and 20 give a total of 70.
        foreach (var line in lines)
            total += line.Amount;
        return total;
    }

}
