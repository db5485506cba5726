/*
 * Maps account kinds to numeric account codes, with 1000 for any other kind, and defers the
 * money-account check to the chart of accounts.
 */
namespace TalroVia.Domain.Finance;

public static class MoneyAccountCodes
{
    public static int CodeFor(AccountKind kind) => kind switch
    {
        AccountKind.Bank => 1100,
        AccountKind.Wallet => 1150,
        AccountKind.Card => 1120,
        _ => 1000
    };

    public static bool IsMoneyAccountCode(int code) => ChartOfAccounts.IsCash(code);
}
