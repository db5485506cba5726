using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>Per-code movement of the ledger, one entry per account code; the statements aggregate
/// by chart account on top of that.</summary>

[EditionFeature(Feature.FinanceReports)]
public sealed class AccountRollup
{
    private readonly Dictionary<int, CodeMovement> byCode;

    public AccountRollup(IReadOnlyList<CodeMovement> movements)
    {
        ArgumentNullException.ThrowIfNull(movements);
        // ToDictionary throws on a repeated account code, so callers must pass at most one
        // movement per code.
        byCode = movements.ToDictionary(movement => movement.AccountCode);
    }

    public IReadOnlyList<CodeMovement> Movements =>
        [.. byCode.Values.OrderBy(movement => movement.AccountCode)];

    public long TotalDebits => byCode.Values.Sum(movement => movement.Debits);
    public long TotalCredits => byCode.Values.Sum(movement => movement.Credits);
    /// <summary>
    /// Compares raw scaled units across all codes, including undeclared ones, independent of normal
    /// side.
    /// </summary>
    public bool Balances => TotalDebits == TotalCredits;
    /// <summary>
    /// Positive when debits exceed credits; for example 500 debits and 320 credits give 180.
    /// </summary>
    public long Difference => TotalDebits - TotalCredits;

    /// <summary>Signed by the account's normal side: credit-normal accounts report credits minus
    /// debits, all others (including codes the chart does not declare) debits minus credits.</summary>
    public Money BalanceOf(int code, Currency currency)
    {
        // A code with no movement reports zero rather than failing, so statement totals can walk
        // the whole chart.
        if (!byCode.TryGetValue(code, out var movement))
        {
            return Money.Zero(currency);
        }

        var normal = ChartOfAccounts.Find(code);
        // A code the chart does not know has a null entry and falls to the debit-normal branch.
        var scaled = normal?.Normal == NormalBalance.Credit
            ? movement.Credits - movement.Debits
            : movement.Debits - movement.Credits;

        return Money.FromScaledUnits(scaled, currency);
    }

    public Money TotalOf(StatementSection section, Currency currency)
    {
        var total = Money.Zero(currency);
        // Only chart accounts are summed; movements on undeclared codes never reach a section or
        // type total and show up only in UnclassifiedCodes.
        foreach (var account in ChartOfAccounts.All)
        {
            if (account.Section == section)
            {
                total += BalanceOf(account.Code, currency);
            }
        }

        return total;
    }

    public Money TotalOf(AccountType type, Currency currency)
    {
        var total = Money.Zero(currency);
        foreach (var account in ChartOfAccounts.All)
        {
            if (account.Type == type)
            {
                total += BalanceOf(account.Code, currency);
            }
        }

        return total;
    }

    /// <summary>Codes the chart does not declare, in ascending order.</summary>
    public IReadOnlyList<int> UnclassifiedCodes() =>
        [.. byCode.Keys.Where(code => ChartOfAccounts.Find(code) is null).Order()];
}
