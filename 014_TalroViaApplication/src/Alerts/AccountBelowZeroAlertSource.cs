using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Alerts;

/// <summary>
/// Alerts on the branch's financial accounts whose derived balance is negative. The most negative
/// accounts come first, and only a limited number of them are named.
/// </summary>
// Not community-available: this source reads the derived account balance.
[EditionFeature(Feature.OmnichannelSync)]
public sealed class AccountBelowZeroAlertSource : IAlertSource
{
    /// <summary>The ceiling for the accounts named in one reading.</summary>
    public const int Named = 5;

    private readonly IFinancialAccountStore accounts;
    private readonly Guid branchUid;

    public AccountBelowZeroAlertSource(IFinancialAccountStore accounts, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        this.accounts = accounts;
        this.branchUid = branchUid;
    }

    public AlertDefinition Definition => AlertCatalog.AccountBelowZero;

    public Task<AlertSourceRead?> ReadAsync(UserActor actor, DateTimeOffset now, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Both the credit-alert permission and the finance permission are required to see this reading.
        if (!actor.Permissions.Has(Permissions.AlertViewCredit)
            || !actor.Permissions.Has(Permissions.FinanceView))
        {
            return Task.FromResult<AlertSourceRead?>(null);
        }

        var branchAccounts = accounts.ListOf(branchUid, includeArchived: false);
        if (branchAccounts.Count == 0)
        {
            // A branch with no accounts gets an empty reading rather than null, because null here
            // means the actor may not see it.
            return Task.FromResult<AlertSourceRead?>(new AlertSourceRead(0, Array.Empty<AlertItem>()));
        }

        // One balance pass for every account this domain counts rather than one per account.
        var balances = accounts.BalancesOf(branchAccounts.ToArray());
        // An account whose balance is missing from the pass is skipped rather than treated as
        // below zero.
        var below = branchAccounts
            .Where(account => balances.TryGetValue(account.Uid, out var balance) && balance.IsNegative)
            .Select(account => (Account: account, Balance: balances[account.Uid]))
            .OrderBy(pair => pair.Balance.ScaledUnits)
            .ThenBy(pair => pair.Account.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The count covers every overdrawn account even though at most Named are listed, so eight
        // overdrawn accounts read as 8 with five items.
        var overdrawn = below.Count;
        var items = new List<AlertItem>();
        items.AddRange(below
            .Take(Named)
            .Select(pair => new AlertItem(pair.Account.Name, "", null, null, pair.Balance)));

        return Task.FromResult<AlertSourceRead?>(new AlertSourceRead(overdrawn, items));
    }
}
