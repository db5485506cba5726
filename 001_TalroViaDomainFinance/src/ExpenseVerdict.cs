namespace TalroVia.Domain.Finance;

/// <summary>
/// Only Applied is a success; Replayed reports a request already handled.
/// </summary>
public enum ExpenseVerdict
{
    Applied = 1,
    CategoryRequired = 2,
    UnknownCategory = 3,
    AmountRequired = 4,
    UnknownAccount = 5,
    NoNumberingSeries = 6,
    InsufficientFunds = 7,
    Replayed = 8,
}
