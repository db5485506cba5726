using System.Collections.Generic;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// The money accounts — cash drawers, bank, card and wallet accounts — of each branch.
/// </summary>
public interface IFinancialAccountStore
{
    /// <summary>Looked up by the account's uid.</summary>
    FinancialAccount? Find(Guid uid);

    /// <summary>A branch's money accounts.</summary>
    IReadOnlyList<FinancialAccount> ListOf(Guid branchUid, bool includeArchived);

    /// <summary>
    /// The branch goes in separately because the account record holds no branch of its own.
    /// </summary>
    void Add(FinancialAccount account, Guid branchUid);

    void Update(FinancialAccount account);

    /// <summary>
    /// What an account holds <I>right now</I>, as one figure.
    /// </summary>
    Money BalanceOf(FinancialAccount account);

    /// <summary>
    /// Whether anything has been posted against an account — tells a zeroed balance apart
    /// from one that never moved at all.
    /// </summary>
    bool HasMovement(FinancialAccount account);

    /// <summary>
    /// Bulk form of <see cref="BalanceOf"/>, for a table that wants one read per account.
    /// The base reads in a loop; a store may override it with a cheaper walk.
    /// </summary>
    IReadOnlyDictionary<Guid, Money> BalancesOf(IReadOnlyCollection<FinancialAccount> accounts)
    {
        // A null list throws; an empty list returns an empty dictionary without calling BalanceOf.
        ArgumentNullException.ThrowIfNull(accounts);

        // Keyed by assignment rather than ToDictionary, so an account list that repeats a
        // uid does not throw.
        var balances = new Dictionary<Guid, Money>();
        foreach (var account in accounts)
            balances[account.Uid] = BalanceOf(account);
        return balances;
    }

    /// <summary>
    /// Records an account write and everything that goes with it.
    /// </summary>
    AccountWriteResult Write(AccountWrite write);

    /// <summary>
    /// Binds a permanent system key to the account with <paramref name="uid"/>.
    /// </summary>
    void SetSystemKey(Guid uid, string systemKey);
}
