namespace TalroVia.Application.Finance;

/// <summary>
/// A money holder whose balance is less than zero.
/// </summary>
public readonly record struct BooksAccountBelowZero(
    /// <summary>The account, so it can be shown and opened.</summary>
    Guid AccountUid,
    string Name,
    /// <summary>The balance itself, as a scaled figure.</summary>
    long BalanceScaled);
