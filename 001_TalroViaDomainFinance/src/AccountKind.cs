namespace TalroVia.Domain.Finance;

/// <summary>
/// Card was added after Other with value five, so the values do not follow listing order.
/// </summary>
public enum AccountKind { Cash = 1, Bank = 2, Wallet = 3, Other = 4, Card = 5 }
