/*
 * Six staff-pay operations change an employee's advances, loans and opening balances, and each is
 * a GuardedOperation whose overridden properties give the base class its permission, lock setting
 * and refusal entity type. Every ExecuteAsync follows the same order. It first resolves the staff
 * member through PayChecks.PersonAsync, which can refuse outright, and then checks amounts, text
 * and accounts locally. It then makes a single call to IPayDocumentStore and writes a success
 * audit record only when the returned outcome was applied. Local refusals come back as
 * PayOutcome.Refused with a PayVerdict, and store outcomes are returned unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Gives an advance against the person's wages, paid from one financial account that must
/// hold enough to cover it.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class GiveAdvanceOperation : GuardedOperation<GiveAdvance, PayOutcome>
{
    /// <summary>
    /// Used only to pass to PayChecks.PersonAsync when the staff member is resolved.
    /// </summary>
    private readonly StaffPayServices services;
    private readonly IPayDocumentStore store;
    private readonly IFinancialAccountStore accounts;
    private readonly PayAuditor auditor;
    /// <summary>
    /// Kept in its own field as well as inside auditor because PayChecks.PersonAsync takes the raw
    /// writer.
    /// </summary>
    private readonly IAuditWriter audit;
    private readonly Currency currency;
    private readonly Guid branchUid;
    /// <summary>
    /// A delegate rather than a value, so the register id is read each time it is passed on or
    /// invoked rather than fixed at construction.
    /// </summary>
    private readonly Func<Guid?> registerUid;
    /// <summary>
    /// Optional and null by default; it is only handed to PayChecks.PersonAsync.
    /// </summary>
    private readonly BranchRoleSource? branchRole;

    public GiveAdvanceOperation(StaffPayServices services, IPayDocumentStore store,
        IFinancialAccountStore accounts, Currency currency, IAuditWriter audit,
        Guid branchUid, Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        // Only the three dependencies used directly by this class are checked here; audit,
        // branchUid and registerUid go to the base constructor as well.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(accounts);
        this.services = services;
        this.store = store;
        this.accounts = accounts;
        this.currency = currency;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;

        // Built from the same writer, branch and register delegate given to the base, so success
        // records carry the same branch and register context as the base class receives.
        auditor = new PayAuditor(audit, branchUid, registerUid);
    }

    /// <summary>
    /// Advances, loans, repayments, instalment changes and write-offs all require this same
    /// permission.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.PayAdvance;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// Refusal records use the same entity type that is passed to PersonAsync and to the success
    /// audit below.
    /// </summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StaffAdvance;

    protected override async Task<PayOutcome> ExecuteAsync(UserActor actor,
        GiveAdvance request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        (PayVerdict? refused, var user) = await PayChecks
            .PersonAsync(services, branchRole, audit, AuditEntityType.StaffAdvance, branchUid, registerUid,
                actor, request.StaffUid, cancellationToken).ConfigureAwait(false);
        // The person check runs before any amount or note check, so a refused person gives that
        // verdict even when the amounts are also invalid.
        if (refused is not null) return PayOutcome.Refused(refused.Value);

        // Any amount that PayChecks.IsPositive rejects for this currency is refused before the
        // note or account is looked at.
        if (!PayChecks.IsPositive(request.Amount, currency))
            return PayOutcome.Refused(PayVerdict.InvalidAmount);

        // A null note counts as empty, and length is measured after trimming; for example, 200
        // characters with five trailing spaces passes.
        if ((request.Note ?? string.Empty).Trim().Length > 200)
            return PayOutcome.Refused(PayVerdict.NoteTooLong);

        // PayChecks.UsableAccount gives null for any account it will not accept, and every such
        // case is reported as UnknownAccount.
        var account = PayChecks.UsableAccount(accounts, request.AccountUid);
        if (account is null) return PayOutcome.Refused(PayVerdict.UnknownAccount);

        // The check uses strict less-than, so a balance of 100 covers an advance of exactly 100.
        // The balance is read here, separately from the store write that follows.
        if (accounts.BalanceOf(account) < request.Amount)
            return PayOutcome.Refused(PayVerdict.InsufficientFunds);

        // The with-expression makes a copy of the request carrying the trimmed note, so the stored
        // note matches the length that was checked; the caller's request is left unchanged.
        var outcome = store.GiveAdvance(new AdvanceWrite(
            request with { Note = (request.Note ?? string.Empty).Trim() },
            PayInputBuilder.NameOf(user), account, actor.UserUid));
        // A store result that was not applied goes back as is, and no success record is written
        // for it.
        if (!outcome.Applied) return outcome;

        // The before text holds the balances before the write. The after text adds the new
        // balances, document number, account and the amount's ScaledUnits, for example
        // amount_e4=1250000. InvariantCulture keeps the numbers and Guids in the same format on
        // every machine.
        await auditor.WriteAsync(AuditAction.StaffAdvanceGiven, AuditEntityType.StaffAdvance,
            outcome.Uid, actor.UserUid,
            PayAuditor.Balances(request.StaffUid, outcome.BalancesBefore),
            string.Create(CultureInfo.InvariantCulture,
                $"{PayAuditor.Balances(request.StaffUid, outcome.Balances)};advance={outcome.DocumentNumber};" +
                $"account={account.Uid:D};amount_e4={request.Amount.ScaledUnits}"),
            string.Empty, cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}

/// <summary>
/// Gives a loan with a monthly instalment, paid whole from one financial account that must
/// hold enough to cover it.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class GiveLoanOperation : GuardedOperation<GiveLoan, PayOutcome>
{
    /// <summary>
    /// The fields mirror the advance operation; the loan also carries an instalment.
    /// </summary>
    private readonly StaffPayServices services;
    private readonly IPayDocumentStore store;
    private readonly IFinancialAccountStore accounts;
    private readonly PayAuditor auditor;
    private readonly IAuditWriter audit;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    public GiveLoanOperation(StaffPayServices services, IPayDocumentStore store,
        IFinancialAccountStore accounts, Currency currency, IAuditWriter audit,
        Guid branchUid, Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(accounts);
        this.services = services;
        this.store = store;
        this.accounts = accounts;
        this.currency = currency;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;

        auditor = new PayAuditor(audit, branchUid, registerUid);
    }

    /// <summary>
    /// Loans share the advance permission rather than having one of their own.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.PayAdvance;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StaffAdvance;

    protected override async Task<PayOutcome> ExecuteAsync(UserActor actor,
        GiveLoan request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        (PayVerdict? refused, var user) = await PayChecks
            .PersonAsync(services, branchRole, audit, AuditEntityType.StaffAdvance, branchUid, registerUid,
                actor, request.StaffUid, cancellationToken).ConfigureAwait(false);
        // As with advances, the person check comes first and its verdict takes priority.
        if (refused is not null) return PayOutcome.Refused(refused.Value);

        // The loan amount goes through IsPositive, but the instalment goes through IsAmount, a
        // separate check. Either failing gives the same InvalidAmount verdict.
        if (!PayChecks.IsPositive(request.Amount, currency) || !PayChecks.IsAmount(request.Instalment, currency))
            return PayOutcome.Refused(PayVerdict.InvalidAmount);

        // Trimmed note length rule, the same as for advances.
        if ((request.Note ?? string.Empty).Trim().Length > 200)
            return PayOutcome.Refused(PayVerdict.NoteTooLong);

        var account = PayChecks.UsableAccount(accounts, request.AccountUid);
        if (account is null) return PayOutcome.Refused(PayVerdict.UnknownAccount);

        // Only the full loan amount is compared with the account balance; the instalment plays no
        // part in this check.
        if (accounts.BalanceOf(account) < request.Amount)
            return PayOutcome.Refused(PayVerdict.InsufficientFunds);

        // The stored request carries the trimmed note; the instalment passes through unchanged.
        var outcome = store.GiveLoan(new LoanWrite(
            request with { Note = (request.Note ?? string.Empty).Trim() },
            PayInputBuilder.NameOf(user), account, actor.UserUid));
        if (!outcome.Applied) return outcome;

        // The loan record adds instalment_e4 to the fields that the advance record writes.
        await auditor.WriteAsync(AuditAction.StaffLoanGiven, AuditEntityType.StaffAdvance,
            outcome.Uid, actor.UserUid,
            PayAuditor.Balances(request.StaffUid, outcome.BalancesBefore),
            string.Create(CultureInfo.InvariantCulture,
                $"{PayAuditor.Balances(request.StaffUid, outcome.Balances)};loan={outcome.DocumentNumber};" +
                $"account={account.Uid:D};amount_e4={request.Amount.ScaledUnits};" +
                $"instalment_e4={request.Instalment.ScaledUnits}"),
            string.Empty, cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}

/// <summary>
/// Records a loan repayment of a positive amount into one financial account.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class RepayLoanOperation : GuardedOperation<RepayLoan, PayOutcome>
{
    /// <summary>
    /// The fields match the advance operation; repayment uses the account but never reads its
    /// balance.
    /// </summary>
    private readonly StaffPayServices services;
    private readonly IPayDocumentStore store;
    private readonly IFinancialAccountStore accounts;
    private readonly PayAuditor auditor;
    private readonly IAuditWriter audit;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    public RepayLoanOperation(StaffPayServices services, IPayDocumentStore store,
        IFinancialAccountStore accounts, Currency currency, IAuditWriter audit,
        Guid branchUid, Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(accounts);
        this.services = services;
        this.store = store;
        this.accounts = accounts;
        this.currency = currency;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;

        auditor = new PayAuditor(audit, branchUid, registerUid);
    }

    protected override PermissionKey RequiredPermission => Permissions.PayAdvance;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StaffAdvance;

    protected override async Task<PayOutcome> ExecuteAsync(UserActor actor,
        RepayLoan request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        (PayVerdict? refused, var user) = await PayChecks
            .PersonAsync(services, branchRole, audit, AuditEntityType.StaffAdvance, branchUid, registerUid,
                actor, request.StaffUid, cancellationToken).ConfigureAwait(false);
        if (refused is not null) return PayOutcome.Refused(refused.Value);

        // A repayment must pass IsPositive; a zero or rejected amount stops before any account
        // lookup.
        if (!PayChecks.IsPositive(request.Amount, currency))
            return PayOutcome.Refused(PayVerdict.InvalidAmount);

        if ((request.Note ?? string.Empty).Trim().Length > 200)
            return PayOutcome.Refused(PayVerdict.NoteTooLong);

        // The account must still be usable, but there is no balance check because the money goes
        // into this account.
        var account = PayChecks.UsableAccount(accounts, request.AccountUid);
        if (account is null) return PayOutcome.Refused(PayVerdict.UnknownAccount);

        // Which loan is reduced, and whether the amount exceeds what is owed, is decided by the
        // store call, not by this method.
        var outcome = store.RepayLoan(new RepaymentWrite(
            request with { Note = (request.Note ?? string.Empty).Trim() },
            PayInputBuilder.NameOf(user), account, actor.UserUid));
        if (!outcome.Applied) return outcome;

        // Unlike the advance and loan records, this after text has no document number, only
        // balances, account and amount.
        await auditor.WriteAsync(AuditAction.StaffLoanRepaid, AuditEntityType.StaffAdvance,
            outcome.Uid, actor.UserUid,
            PayAuditor.Balances(request.StaffUid, outcome.BalancesBefore),
            string.Create(CultureInfo.InvariantCulture,
                $"{PayAuditor.Balances(request.StaffUid, outcome.Balances)};account={account.Uid:D};" +
                $"amount_e4={request.Amount.ScaledUnits}"),
            string.Empty, cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}

/// <summary>
/// Changes a loan's monthly instalment; the change is recorded with the instalment before
/// and after.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class ChangeInstalmentOperation : GuardedOperation<ChangeInstalment, PayOutcome>
{
    private readonly StaffPayServices services;
    /// <summary>
    /// Read once per call to find the current instalment for the before value of the audit record.
    /// </summary>
    private readonly IPayLedgerReader ledger;
    private readonly IPayDocumentStore store;
    private readonly PayAuditor auditor;
    private readonly IAuditWriter audit;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    public ChangeInstalmentOperation(StaffPayServices services, IPayLedgerReader ledger,
        IPayDocumentStore store, Currency currency, IAuditWriter audit, Guid branchUid,
        Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(store);
        this.services = services;
        this.ledger = ledger;
        this.store = store;
        this.currency = currency;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;

        auditor = new PayAuditor(audit, branchUid, registerUid);
    }

    /// <summary>
    /// This operation takes no account and no note, so only the person and the instalment are
    /// checked.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.PayAdvance;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StaffAdvance;

    protected override async Task<PayOutcome> ExecuteAsync(UserActor actor,
        ChangeInstalment request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        (PayVerdict? refused, var user) = await PayChecks
            .PersonAsync(services, branchRole, audit, AuditEntityType.StaffAdvance, branchUid, registerUid,
                actor, request.StaffUid, cancellationToken).ConfigureAwait(false);
        if (refused is not null) return PayOutcome.Refused(refused.Value);

        // The new instalment is checked with IsAmount, the same check used for a loan's
        // instalment.
        if (!PayChecks.IsAmount(request.Instalment, currency))
            return PayOutcome.Refused(PayVerdict.InvalidAmount);

        // The lookup runs before the store write, so it sees the old instalment. If the loan is
        // not among this person's outstanding loans, the before value falls back to zero in the
        // configured currency.
        var existing = ledger.OutstandingLoans(request.StaffUid).FirstOrDefault(l => l.LoanUid == request.LoanUid);
        var before = existing?.Instalment ?? Money.Zero(currency);

        // The request is passed unmodified, and whether an unknown loan is refused is left to the
        // store's outcome.
        var outcome = store.ChangeInstalment(new InstalmentWrite(request, PayInputBuilder.NameOf(user),
            actor.UserUid));
        if (!outcome.Applied) return outcome;

        // The before and after texts are built by hand rather than with PayAuditor.Balances, and
        // both name the staff member and the loan so the two can be compared field by field.
        await auditor.WriteAsync(AuditAction.StaffLoanInstalmentChanged, AuditEntityType.StaffAdvance,
            outcome.Uid, actor.UserUid,
            string.Create(CultureInfo.InvariantCulture,
                $"staff={request.StaffUid:D};loan={request.LoanUid:D};" +
                $"instalment_e4={before.ScaledUnits}"),
            string.Create(CultureInfo.InvariantCulture,
                $"staff={request.StaffUid:D};loan={request.LoanUid:D};" +
                $"instalment_e4={request.Instalment.ScaledUnits}"),
            string.Empty, cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}

/// <summary>
/// Writes an advance or a loan balance off as a loss, with a mandatory reason.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class WriteOffOperation : GuardedOperation<WriteOff, PayOutcome>
{
    /// <summary>
    /// Write-off needs no financial account, so no account store is taken.
    /// </summary>
    private readonly StaffPayServices services;
    private readonly IPayDocumentStore store;
    private readonly PayAuditor auditor;
    private readonly IAuditWriter audit;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    public WriteOffOperation(StaffPayServices services, IPayDocumentStore store, Currency currency,
        IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(store);
        this.services = services;
        this.store = store;
        this.currency = currency;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;

        auditor = new PayAuditor(audit, branchUid, registerUid);
    }

    protected override PermissionKey RequiredPermission => Permissions.PayAdvance;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StaffAdvance;

    protected override async Task<PayOutcome> ExecuteAsync(UserActor actor,
        WriteOff request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        (PayVerdict? refused, var user) = await PayChecks
            .PersonAsync(services, branchRole, audit, AuditEntityType.StaffAdvance, branchUid, registerUid,
                actor, request.StaffUid, cancellationToken).ConfigureAwait(false);
        if (refused is not null) return PayOutcome.Refused(refused.Value);

        // Reason mandatory - a write-off with no reason is refused.
        var reason = (request.Reason ?? string.Empty).Trim();
        // Trimming first means a reason made only of spaces counts as missing.
        if (reason.Length == 0) return PayOutcome.Refused(PayVerdict.ReasonRequired);
        // The reason uses the same 200-character limit and the same NoteTooLong verdict as notes.
        if (reason.Length > 200) return PayOutcome.Refused(PayVerdict.NoteTooLong);

        // Enum.IsDefined rejects a Kind cast from a number outside WriteOffKind. That case is
        // reported as InvalidAmount, the same verdict as a bad amount.
        if (!PayChecks.IsPositive(request.Amount, currency) || !Enum.IsDefined(request.Kind))
            return PayOutcome.Refused(PayVerdict.InvalidAmount);

        // The trimmed reason replaces the original in the stored copy, matching what was
        // validated.
        var outcome = store.WriteOff(new WriteOffWrite(
            request with { Reason = reason }, PayInputBuilder.NameOf(user), actor.UserUid));
        if (!outcome.Applied) return outcome;

        // The label is "loan" only for WriteOffKind.Loan, and any other defined kind is written as
        // "advance". The reason goes in the last text argument, where the other operations pass an
        // empty string.
        await auditor.WriteAsync(AuditAction.StaffBalanceWrittenOff, AuditEntityType.StaffAdvance,
            outcome.Uid, actor.UserUid,
            PayAuditor.Balances(request.StaffUid, outcome.BalancesBefore),
            string.Create(CultureInfo.InvariantCulture,
                $"{PayAuditor.Balances(request.StaffUid, outcome.Balances)};" +
                $"kind={(request.Kind == WriteOffKind.Loan ? "loan" : "advance")};" +
                $"amount_e4={request.Amount.ScaledUnits}"),
            reason, cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}

/// <summary>
/// Enters an employee's opening balances: the amount owed to them, the advance outstanding
/// and the loan with its instalment. Each non-zero part needs its own permission: the amount
/// owed needs the pay permission, the advance and the loan need the advance permission.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class EnterOpeningBalancesOperation : GuardedOperation<EnterOpeningBalances, PayOutcome>
{
    /// <summary>
    /// No account or ledger is needed, because opening balances are entered without moving money.
    /// </summary>
    private readonly StaffPayServices services;
    private readonly IPayDocumentStore store;
    private readonly PayAuditor auditor;
    private readonly IAuditWriter audit;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    public EnterOpeningBalancesOperation(StaffPayServices services, IPayDocumentStore store,
        Currency currency, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(store);
        this.services = services;
        this.store = store;
        this.currency = currency;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;

        auditor = new PayAuditor(audit, branchUid, registerUid);
    }

    // The gate is viewing pay; the permission for each part is checked below.
    protected override PermissionKey RequiredPermission => Permissions.PayView;

    /// <summary>
    /// Like the other operations, this one is blocked while locked.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// Refusals here go under the opening-balance entity type, not the advance type used by the
    /// other operations.
    /// </summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StaffOpeningBalance;

    protected override async Task<PayOutcome> ExecuteAsync(UserActor actor,
        EnterOpeningBalances request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        (PayVerdict? refused, var user) = await PayChecks
            .PersonAsync(services, branchRole, audit, AuditEntityType.StaffOpeningBalance, branchUid,
                registerUid, actor, request.StaffUid, cancellationToken).ConfigureAwait(false);
        // The person check comes before the amount and per-part permission checks.
        if (refused is not null) return PayOutcome.Refused(refused.Value);

        // All four values go through IsAmount, including the instalment, and any failure gives
        // InvalidAmount.
        if (!PayChecks.IsAmount(request.Owed, currency) || !PayChecks.IsAmount(request.Advance, currency) ||
            !PayChecks.IsAmount(request.Loan, currency) || !PayChecks.IsAmount(request.Instalment, currency))
            return PayOutcome.Refused(PayVerdict.InvalidAmount);

        // The instalment does not count as something to enter. A request whose only non-zero value
        // is the instalment is refused as NothingToEnter.
        if (request.Owed.IsZero && request.Advance.IsZero && request.Loan.IsZero)
            return PayOutcome.Refused(PayVerdict.NothingToEnter);

        // Each non-zero part needs its own permission.
        PermissionKey? missing = null;
        // At most one missing permission is reported, and the amount owed is checked first. For
        // example, when owed and loan are both non-zero and the actor has neither permission, only
        // PayPay is recorded. When owed is zero, PayPay is never needed.
        if (!request.Owed.IsZero && !actor.Permissions.Has(Permissions.PayPay)) missing = Permissions.PayPay;
        else if ((!request.Advance.IsZero || !request.Loan.IsZero) &&
                 !actor.Permissions.Has(Permissions.PayAdvance)) missing = Permissions.PayAdvance;
        // The pattern both tests for a missing permission and unwraps the nullable into hole for
        // the audit text.
        if (missing is PermissionKey hole)
        {
            // This refusal is written directly rather than through auditor, with no entity uid.
            // The after value is the missing permission's name, and the register id is read from
            // the delegate at this moment.
            await audit.WriteAsync(new AuditEvent
            {
                Action = AuditAction.OperationRefused,
                EntityType = AuditEntityType.StaffOpeningBalance,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid(),
                BeforeValue = AuditValue.Absent,
                AfterValue = AuditValue.FromText(hole.Name),
            }, cancellationToken).ConfigureAwait(false);
            // Returned after the refusal record is written, so the record exists before the caller
            // sees the verdict.
            return PayOutcome.Refused(PayVerdict.PartNotPermitted);
        }

        // The request is stored unmodified, zero parts included.
        var outcome = store.EnterOpening(new OpeningWrite(request, PayInputBuilder.NameOf(user),
            actor.UserUid));
        if (!outcome.Applied) return outcome;

        // The after text records all four values, including zero ones and the instalment,
        // alongside the balances after the write.
        await auditor.WriteAsync(AuditAction.StaffOpeningBalancesEntered, AuditEntityType.StaffOpeningBalance,
            outcome.Uid, actor.UserUid,
            PayAuditor.Balances(request.StaffUid, outcome.BalancesBefore),
            string.Create(CultureInfo.InvariantCulture,
                $"{PayAuditor.Balances(request.StaffUid, outcome.Balances)};" +
                $"owed_e4={request.Owed.ScaledUnits};advance_e4={request.Advance.ScaledUnits};" +
                $"loan_e4={request.Loan.ScaledUnits};instalment_e4={request.Instalment.ScaledUnits}"),
            string.Empty, cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}
