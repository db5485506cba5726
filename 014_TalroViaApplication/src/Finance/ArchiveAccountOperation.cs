/*
 * Archives one active branch account once it passes, in order, the existence, still-active,
 * not-cash, not-a-settlement-target and zero-balance checks. It then archives the account's own
 * payment method, unless that would leave no selectable method. Each refusal returns an
 * AccountOutcome carrying a verdict instead of throwing. The archived account and its archived
 * method go to the store in one AccountWrite. An audit event follows only when that write does not
 * report BalanceNotZero. The overridden properties give the base GuardedOperation its permission,
 * origination class, lock flag and refused-entity type.
 */
using TalroVia.Application.Payments;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Finance;

/// <summary>Archiving leaves the history intact (не удаляется) — the account stops taking new postings, keeps every journal row it already has.</summary>
public sealed class ArchiveAccountOperation : GuardedOperation<ArchiveAccount, AccountOutcome>
{
    private readonly IFinancialAccountStore accounts;
    private readonly IPaymentMethodStore methods;
    private readonly IIdGenerator ids;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <summary>
    /// audit, branchUid and registerUid go both to the base and into the fields here, while
    /// branchRole is only passed on to the base.
    /// </summary>
    public ArchiveAccountOperation(
        IFinancialAccountStore accounts,
        IPaymentMethodStore methods,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(methods);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);

        this.accounts = accounts;
        this.methods = methods;
        this.ids = ids;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.FinanceAccountManage;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Account;

    protected override async Task<AccountOutcome> ExecuteAsync(UserActor actor, ArchiveAccount request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var account = accounts.Find(request.AccountUid);
        if (account is null)
        {
            // An unknown uid yields Guid.Empty as the outcome's account id, since there is no
            // account to name.
            return new AccountOutcome(AccountVerdict.UnknownAccount, Guid.Empty);
        }

        // Archiving an account that is already archived is refused with AccountArchived rather
        // than reported as Applied.
        if (!account.IsActive)
        {
            return new AccountOutcome(AccountVerdict.AccountArchived, account.Uid);
        }

        if (account.SystemKey == "cash")
        {
            return new AccountOutcome(AccountVerdict.CashInHandLocked, account.Uid);
        }

        // Only active card-terminal accounts count, because archived ones are left out of the
        // list; any terminal whose SettlesIntoUid points at this account blocks archiving.
        var settlesAnother = accounts.ListOf(branchUid, includeArchived: false)
            .Any(each => each.Kind == AccountKind.CardTerminal && each.SettlesIntoUid == account.Uid);
        if (settlesAnother)
        {
            return new AccountOutcome(AccountVerdict.SettlementTarget, account.Uid);
        }

        var balance = accounts.BalanceOf(account);
        if (!balance.IsZero)
        {
            return new AccountOutcome(AccountVerdict.HasBalance, account.Uid);
        }

        var allMethods = methods.List();
        var method = AccountMethods.Of(account, allMethods);
        // Null when the account has no method of its own; otherwise this is the archived copy that
        // goes into the write.
        var archivedMethod = method?.Archive();

        // Counts the selectable methods other than the one being archived; if this account's
        // method is the branch's only selectable one, archiving would leave none, so the request
        // is refused.
        if (archivedMethod is not null && !allMethods.Any(each => each.Uid != archivedMethod.Uid && each.IsSelectable))
        {
            return new AccountOutcome(AccountVerdict.LastSelectableMethod, account.Uid);
        }

        var archived = account with { Status = AccountStatus.Archived };
        // Draws one fresh id per reference field of the archived method, or none when there is no
        // method.
        IReadOnlyList<Guid> methodWrite = archivedMethod is null
            ? Array.Empty<Guid>()
            : archivedMethod.ReferenceFields.Select(_ => ids.NewId()).ToList();

        // RequireZeroBalance repeats the balance check inside the write, so a posting that lands
        // after BalanceOf still ends in HasBalance rather than archiving an account that holds
        // money.
        var result = accounts.Write(new AccountWrite(
            archived,
            branchUid,
            IsNew: false,
            Method: archivedMethod,
            MethodFieldUids: methodWrite,
            Opening: null,
            OpeningLedgerUids: Array.Empty<Guid>(),
            OpeningDay: default,
            OpeningAt: default,
            RequireZeroBalance: true,
            AuditWithin: null));

        if (result == AccountWriteResult.BalanceNotZero)
        {
            return new AccountOutcome(AccountVerdict.HasBalance, account.Uid);
        }

        // Written only after the write succeeds; the before text records the balance that was
        // checked as zero.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.AccountArchived,
            EntityType = AuditEntityType.Account,
            EntityUid = account.Uid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            BeforeValue = AuditValue.FromText(FormattableString.Invariant($"{account.Name} status={account.Status} balance={balance.ScaledUnits}")),
            AfterValue = AuditValue.FromText(FormattableString.Invariant($"{archived.Name} status={archived.Status}")),
        }, cancellationToken).ConfigureAwait(false);

        return new AccountOutcome(AccountVerdict.Applied, account.Uid);
    }
}
