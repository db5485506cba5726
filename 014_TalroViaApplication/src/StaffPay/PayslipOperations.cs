/*
 * Four payroll operations share one pattern: a branch-role check, validation, a single store
 * write, and an audit written only after the write applies. Making one payslip is delegated to
 * PayslipMaker. Paying everyone drives that same maker once per person, in name order, with
 * per-person keys derived from one request uid, and totals the money paid now per account. Paying
 * an owed amount checks the person, amount and account before one store call. Voiding needs a
 * trimmed reason and refuses a person voiding their own payslip, unless they are the last active
 * administrator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Domain.Security;
using TalroVia.Application.Finance;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// A thin wrapper: after the client-role refusal, the maker's outcome is returned unchanged.
/// </summary>
[EditionFeature(Feature.Payroll)]
public sealed class MakePayslipOperation : GuardedOperation<MakePayslip, PayOutcome>
{
    private readonly PayslipMaker maker;
    private readonly BranchRoleSource? branchRole;

    public MakePayslipOperation(StaffPayServices services, IPayLedgerReader ledger, IPayDocumentStore store,
        IFinancialAccountStore accounts, Currency currency, IAuditWriter audit,
        System.Guid branchUid, Func<System.Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(accounts);
        this.branchRole = branchRole;

        // The maker gets its own planner over the same services and ledger, plus a PayAuditor and
        // the raw audit writer, both bound to this branch and register source.
        maker = new PayslipMaker(services, ledger, new PayslipPlanner(services, ledger), store, accounts,
            new PayAuditor(audit, branchUid, registerUid), audit, currency, branchUid, registerUid);
    }

    protected override PermissionKey RequiredPermission => Permissions.PayPay;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    protected override async Task<PayOutcome> ExecuteAsync(UserActor actor, MakePayslip request, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return PayOutcome.Refused(PayVerdict.NotCoordinator);
        }

        return await maker.MakeAsync(actor, request, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Pays every person on the staff list in one action — each into their own
/// payslip, keyed from one request so a tapped Pay All cannot write twice.
/// </summary>
[EditionFeature(Feature.Payroll)]
public sealed class PayEveryoneOperation : GuardedOperation<PayEveryone, PayEveryoneResult>
{
    /// <summary>
    /// Kept so the roster can be rebuilt from users, profiles and commission when the request names
    /// nobody.
    /// </summary>
    private readonly StaffPayServices services;
    private readonly PayslipMaker maker;
    /// <summary>
    /// Shared by the maker and the roster filter, so the same planning decides both who is included
    /// and what their payslip holds.
    /// </summary>
    private readonly PayslipPlanner planner;
    private readonly IFinancialAccountStore accounts;
    private readonly Currency currency;
    private readonly BranchRoleSource? branchRole;

    public PayEveryoneOperation(StaffPayServices services, IPayLedgerReader ledger, IPayDocumentStore store,
        IFinancialAccountStore accounts, Currency currency, IAuditWriter audit,
        System.Guid branchUid, Func<System.Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(accounts);
        this.services = services;
        this.accounts = accounts;
        this.currency = currency;
        this.branchRole = branchRole;

        planner = new PayslipPlanner(services, ledger);
        maker = new PayslipMaker(services, ledger, planner, store, accounts,
            new PayAuditor(audit, branchUid, registerUid), audit, currency, branchUid, registerUid);
    }

    protected override PermissionKey RequiredPermission => Permissions.PayPay;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    protected override async Task<PayEveryoneResult> ExecuteAsync(UserActor actor, PayEveryone request, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Zero in the configured currency. It is the running total's start and the total reported
        // on refusal.
        var zero = Money.Zero(currency);
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return new PayEveryoneResult(PayVerdict.NotCoordinator, Array.Empty<PayEveryoneLine>(), zero, Array.Empty<AccountOutflow>());
        }

        // An empty roster means "decide for the whole staff list": pay whoever is
        // still active, and every inactive person the ledger shows is due.
        IEnumerable<PayEveryoneRow> rows;
        if (request.Rows.Count > 0)
        {
            // Duplicate rows for one person collapse to the first. If two rows name the same staff
            // uid, only the first row's options are used.
            rows = request.Rows.GroupBy(row => row.StaffUid).Select(group => group.First());
        }
        else
        {
            var leavers = new HashSet<Guid>();
            // With no commission service, nobody counts as a leaver, so no inactive person is
            // paid.
            foreach (var owed in services.Commission?.OwedToLeavers(request.To) ?? Array.Empty<PayCommissionOwed>())
            {
                leavers.Add(owed.StaffUid);
            }

            // An active user is included if any standing pay basis is not hourly, or if the
            // planner yields a plan for the period. An inactive user is included only when
            // commission is owed to them up to the period end. The query runs when the pairs list
            // below is built.
            rows = services.Users.List()
                .Where(user => (user.Status == UserStatus.Active
                        && (services.Profiles.StandingBases(user.Uid).Any(basis => basis.Kind != PayBasisKind.Hourly)
                            || planner.Plan(user.Uid, request.To, true).Plan is not null))
                    || (user.Status == UserStatus.Inactive && leavers.Contains(user.Uid)))
                .Select(user => new PayEveryoneRow(user.Uid));
        }

        // Alphabetical, so a mid-run failure stops somewhere predictable and the
        // report reads the way the roster does.
        var people = new List<PayEveryoneLine>();
        var outflow = new Dictionary<Guid, Money>();
        var total = zero;
        // A staff uid with no matching user gets an empty name, which sorts ahead of every named
        // person.
        var pairs = rows.Select(row =>
        {
            var user = services.Users.Find(row.StaffUid);
            return (Row: row, Name: user is null ? string.Empty : PayInputBuilder.NameOf(user));
        }).OrderBy(pair => pair.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        foreach (var (row, name) in pairs)
        {
            // Each person gets a distinct key derived from the one request uid. Sending the same
            // request again therefore reproduces every person's key.
            var paySlip = new MakePayslip(row.StaffUid, request.To,
                StaffPayKeys.ForPerson(request.RequestUid, row.StaffUid))
            {
                RecoverAdvance = row.RecoverAdvance,
                LoanInstalment = row.LoanInstalment,
                PayNow = row.PayNow,
                AccountUid = row.AccountUid ?? request.DefaultAccountUid,
                IncludeNotMarkedDays = row.IncludeNotMarkedDays,
            };

            // Payslips are made one after another, each as its own write. If one throws, those
            // already made stay written and the rest are not attempted.
            var outcome = await maker.MakeAsync(actor, paySlip, cancellationToken).ConfigureAwait(false);
            // Every outcome is listed, refused ones included, so the caller sees each person's own
            // verdict.
            people.Add(new PayEveryoneLine(row.StaffUid, name, outcome));

            // Money counts toward the totals only when it was applied, actually paid now, and tied
            // to an account. A payslip paid with no account resolved is listed but not totalled.
            if (outcome.Applied && outcome.Settlement is not null && !outcome.Settlement.PaidNow.IsZero
                && paySlip.AccountUid is { } accountUid)
            {
                total += outcome.Settlement.PaidNow;
                // Sums per account. If two people are paid 50 and 30 from the same account, that
                // account's entry ends at 80.
                outflow[accountUid] = outflow.TryGetValue(accountUid, out var paid) ? paid + outcome.Settlement.PaidNow : outcome.Settlement.PaidNow;
            }
        }

        var entries = new List<AccountOutflow>();
        // The account name is looked up for display, falls back to empty when not found, and the
        // list is ordered by name.
        entries.AddRange(outflow
            .Select(pair => new AccountOutflow(pair.Key, accounts.Find(pair.Key)?.Name ?? string.Empty, pair.Value))
            .OrderBy(entry => entry.AccountName, StringComparer.CurrentCultureIgnoreCase));

        // The overall verdict is Applied even when some people were refused. Individual refusals
        // appear only in their lines.
        return new PayEveryoneResult(PayVerdict.Applied, people, total, entries.AsReadOnly());
    }
}

/// <summary>
/// Records a payment against a person's balance, drawn from a chosen account, after checking the
/// person, the amount and the account.
/// </summary>
[EditionFeature(Feature.Payroll)]
public sealed class PayOwedOperation : GuardedOperation<PayOwed, PayOutcome>
{
    private readonly StaffPayServices services;
    private readonly IPayDocumentStore store;
    private readonly IFinancialAccountStore accounts;
    private readonly PayAuditor auditor;
    private readonly IAuditWriter audit;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    public PayOwedOperation(StaffPayServices services, IPayDocumentStore store, IFinancialAccountStore accounts,
        Currency currency, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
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

    protected override PermissionKey RequiredPermission => Permissions.PayPay;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    protected override async Task<PayOutcome> ExecuteAsync(UserActor actor, PayOwed request, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A null verdict means the person passed the checks, and staff is then used as present.
        var (verdict, staff) = await PayChecks.PersonAsync(services, branchRole, audit,
            AuditEntityType.Payslip, branchUid, registerUid, actor, request.StaffUid, cancellationToken).ConfigureAwait(false);
        if (verdict is not null)
        {
            return PayOutcome.Refused(verdict.Value);
        }

        // The amount must be positive in this operation's currency.
        if (!PayChecks.IsPositive(request.Amount, currency))
        {
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        }

        // The settlement's account, looked up here so a missing or unusable one
        // is refused before anything is written.
        var account = PayChecks.UsableAccount(accounts, request.AccountUid);
        if (account is null)
        {
            return PayOutcome.Refused(PayVerdict.UnknownAccount);
        }

        // The write carries the person's display name and the resolved account, not just its uid.
        var outcome = store.PayOwed(new PayOwedWrite(request, PayInputBuilder.NameOf(staff!), account, actor.UserUid));
        // A non-applied outcome is returned as the store gave it, with no audit.
        if (!outcome.Applied)
        {
            return outcome;
        }

        // Balances before and after are recorded. The after text also names the payment document,
        // the account uid and the amount in scaled units. No reason is recorded.
        await auditor.WriteAsync(AuditAction.StaffPaymentMade, AuditEntityType.Payslip, outcome.Uid, actor.UserUid,
            PayAuditor.Balances(request.StaffUid, outcome.BalancesBefore),
            System.FormattableString.Invariant($"{PayAuditor.Balances(request.StaffUid, outcome.Balances)};payment={outcome.DocumentNumber};account={account.Uid:D};paid_e4={request.Amount.ScaledUnits}"),
            string.Empty, cancellationToken).ConfigureAwait(false);

        return outcome;
    }
}

/// <summary>
/// Voids a payslip with a required reason. The store reports the balances around the void and how
/// many commission entries it freed.
/// </summary>
[EditionFeature(Feature.Payroll)]
public sealed class VoidPayslipOperation : GuardedOperation<VoidPayslip, PayOutcome>
{
    private readonly StaffPayServices services;
    private readonly IPayLedgerReader ledger;
    private readonly IPayDocumentStore store;
    private readonly PayAuditor auditor;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    public VoidPayslipOperation(StaffPayServices services, IPayLedgerReader ledger, IPayDocumentStore store,
        IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(store);
        this.services = services;
        this.ledger = ledger;
        this.store = store;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;
        auditor = new PayAuditor(audit, branchUid, registerUid);
    }

    protected override PermissionKey RequiredPermission => Permissions.PayVoid;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    protected override async Task<PayOutcome> ExecuteAsync(UserActor actor, VoidPayslip request, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return PayOutcome.Refused(PayVerdict.NotCoordinator);
        }

        // The reason is trimmed before checking, so whitespace alone counts as missing. It must be
        // 1 to 200 characters.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return PayOutcome.Refused(PayVerdict.ReasonRequired);
        }

        if (reason.Length > 200)
        {
            return PayOutcome.Refused(PayVerdict.NoteTooLong);
        }

        // The payslip is loaded first because the own-pay check needs its staff uid.
        var detail = ledger.Payslip(request.PayslipUid);
        if (detail is null)
        {
            return PayOutcome.Refused(PayVerdict.UnknownPayslip);
        }

        // A person may not void their own payslip unless they are the last active administrator,
        // and the refusal itself is audited.
        if (StaffPayOwn.IsRefused(services, actor, detail.Payslip.StaffUid))
        {
            await StaffPayOwn.AuditRefusalAsync(audit, actor, AuditEntityType.Payslip, branchUid, registerUid(), cancellationToken).ConfigureAwait(false);
            return PayOutcome.Refused(PayVerdict.OwnPay);
        }

        // The staff uid is captured from the loaded payslip and reused for both balance texts in
        // the audit.
        var before = detail.Payslip.StaffUid;
        // The stored request carries the trimmed reason, via a record copy.
        var outcome = store.VoidPayslip(new VoidWrite(request with { Reason = reason }, actor.UserUid));
        if (!outcome.Applied)
        {
            return outcome;
        }

        // The before text keeps the document number and net amount as they were before voiding.
        // The after text adds the count of freed commission entries.
        await auditor.WriteAsync(AuditAction.PayslipVoided, AuditEntityType.Payslip, request.PayslipUid, actor.UserUid,
            System.FormattableString.Invariant($"{PayAuditor.Balances(before, outcome.BalancesBefore)};payslip={detail.Payslip.DocumentNumber};net_e4={detail.Payslip.Net.ScaledUnits}"),
            System.FormattableString.Invariant($"{PayAuditor.Balances(before, outcome.Balances)};voided;commission_entries_freed={outcome.CommissionEntries}"),
            reason, cancellationToken).ConfigureAwait(false);

        return outcome;
    }
}
