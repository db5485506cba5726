namespace TalroVia.Domain.Finance;

/// <summary>
/// Card was added after Other with value five, so the values do not follow listing order.
/// </summary>
public enum AccountKind
{
    Cash = 1, Bank = 2, Wallet = 3, Other = 4, Card = 5,

    /// <summary>The other names callers use for the kinds above; each shares its kind's value.</summary>
    Register = Cash, BankAccount = Bank, Deposit = Bank, CashFloat = Wallet, MobileWallet = Wallet,
    CreditCard = Card, CardTerminal = Card,
}
