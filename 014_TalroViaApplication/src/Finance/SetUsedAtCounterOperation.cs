/*
 * Turns a branch account's counter payment method on or off. The cash account must stay switched
 * on, and at least one method must stay selectable across all methods. Once the account is found
 * active and has its own method, a request that matches the current IsEnabled returns Applied
 * without writing or auditing. Otherwise the changed method is written together with the unchanged
 * account, and an edit audit records selectability before and after.
 */
using TalroVia.Application.Payments;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Finance;

/// <summary>
/// UsedAtCounter is the IsEnabled value wanted for the account's method.
/// </summary>
public readonly record struct SetUsedAtCounter(Guid AccountUid, bool UsedAtCounter);

public sealed class SetUsedAtCounterOperation : GuardedOperation<SetUsedAtCounter, AccountOutcome>
{
    private readonly IFinancialAccountStore accounts;
    private readonly IPaymentMethodStore methods;
    private readonly IIdGenerator ids;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public SetUsedAtCounterOperation(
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

    protected override async Task<AccountOutcome> ExecuteAsync(UserActor actor, SetUsedAtCounter request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var account = accounts.Find(request.AccountUid);
        if (account is null)
        {
            return new AccountOutcome(AccountVerdict.UnknownAccount, Guid.Empty);
        }

        if (!account.IsActive)
        {
            return new AccountOutcome(AccountVerdict.AccountArchived, account.Uid);
        }

        var allMethods = methods.List();
        var method = AccountMethods.Of(account, allMethods);
        // This runs before the cash rule, so a cash account with no method gets NoCounterMethod
        // rather than CashInHandLocked.
        if (method is null)
        {
            return new AccountOutcome(AccountVerdict.NoCounterMethod, account.Uid);
        }

        // The cash account may be switched on but never off.
        if (account.SystemKey == "cash" && !request.UsedAtCounter)
        {
            return new AccountOutcome(AccountVerdict.CashInHandLocked, account.Uid);
        }

        // The comparison is against IsEnabled, not IsSelectable, so a method already in the
        // requested state is left untouched.
        if (method.IsEnabled == request.UsedAtCounter)
        {
            return new AccountOutcome(AccountVerdict.Applied, account.Uid);
        }

        var enabled = method with { IsEnabled = request.UsedAtCounter };
        // Counts the other selectable methods, plus the changed one if it stays selectable; for
        // example, disabling the only selectable method gives 0 + 0 = 0 and is refused.
        var selectableAfter = allMethods.Count(each => each.Uid != enabled.Uid && each.IsSelectable)
            + (enabled.IsSelectable ? 1 : 0);
        if (selectableAfter == 0)
        {
            return new AccountOutcome(AccountVerdict.LastSelectableMethod, account.Uid);
        }

        // The account is passed in unchanged and only the method changes, so RequireZeroBalance is
        // false and the write's result is not checked; fresh ids are drawn for each reference
        // field of the changed method.
        accounts.Write(new AccountWrite(
            account,
            branchUid,
            IsNew: false,
            Method: enabled,
            MethodFieldUids: enabled.ReferenceFields.Select(_ => ids.NewId()).ToList(),
            Opening: null,
            OpeningLedgerUids: Array.Empty<Guid>(),
            OpeningDay: default,
            OpeningAt: default,
            RequireZeroBalance: false,
            AuditWithin: null));

        // Both audit values log IsSelectable rather than the IsEnabled flag that was set.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.AccountEdited,
            EntityType = AuditEntityType.Account,
            EntityUid = account.Uid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            BeforeValue = AuditValue.FromText(FormattableString.Invariant($"{account.Name} atCounter={method.IsSelectable}")),
            AfterValue = AuditValue.FromText(FormattableString.Invariant($"{account.Name} atCounter={enabled.IsSelectable}")),
        }, cancellationToken).ConfigureAwait(false);

        return new AccountOutcome(AccountVerdict.Applied, account.Uid);
    }
}
