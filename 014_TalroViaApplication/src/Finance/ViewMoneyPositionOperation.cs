/*
 * Reads the money position of one branch: the store lists the branch's accounts, with archived
 * ones included when the boolean input is true, then fetches all their balances in one call and
 * pairs each account with its own figure. Permission, lock and refusal auditing are left to the
 * guarded base, configured through the overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>Permission: <c>FINANCE_VIEW</c>. Read-only — the balance of every account in the branch.
///   <para>Refused while the screen is locked.</para></summary>
public sealed class ViewMoneyPositionOperation
    : GuardedOperation<bool, IReadOnlyList<AccountPosition>>
{
    private readonly IFinancialAccountStore accounts;
    private readonly Guid branchUid;

    public ViewMoneyPositionOperation(
        IFinancialAccountStore accounts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(audit);

        this.accounts = accounts;
        this.branchUid = branchUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.FinanceView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Account;

    protected override Task<IReadOnlyList<AccountPosition>> ExecuteAsync(
        UserActor actor,
        bool includeArchived,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The local list shadows the store field, so the store is reached through this.accounts
        // from here on.
        var accounts = this.accounts.ListOf(branchUid, includeArchived);
        var balances = this.accounts.BalancesOf(accounts);
        var positions = new List<AccountPosition>();
        // Each listed account is looked up by its Uid in the fetched balances, and the positions
        // keep the store's listing order.
        positions.AddRange(accounts.Select(account => new AccountPosition(account, balances[account.Uid])));

        // No work here is awaited, so the list is handed back as an already completed task.
        return Task.FromResult<IReadOnlyList<AccountPosition>>(positions);
    }
}
