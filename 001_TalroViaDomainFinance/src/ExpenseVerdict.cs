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
    CategoryArchived = 9,

    /// <summary>The other names callers use for the members above; each shares its member's value.</summary>
    NotPositive = AmountRequired,
    NonPositiveAmount = AmountRequired,
    NoSeriesConfigured = NoNumberingSeries,
    WouldGoOverLimit = InsufficientFunds,
    RefusedInsufficientCash = InsufficientFunds,
}
