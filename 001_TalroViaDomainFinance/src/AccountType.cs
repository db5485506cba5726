namespace TalroVia.Domain.Finance;

/// <summary>
/// These values are explicit; stored values depend on them staying put.
/// </summary>
public enum AccountType
{
    Asset = 1, Liability = 2, Equity = 3, Income = 4, Expense = 5,

    /// <summary>Income, by the name the statements give it.</summary>
    Revenue = Income,
}
