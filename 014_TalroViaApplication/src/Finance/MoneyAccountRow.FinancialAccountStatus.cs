using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>One money account as the register lists it: what it is, what it
/// holds today, how it was last used and what it is wired to.</summary>
/// <param name="Uid">The account's id.</param>
/// <param name="Name">The account's name.</param>
/// <param name="Kind">Which kind of money the account holds.</param>
/// <param name="BankName">The bank the account sits in, an empty string
/// when it sits with none.</param>
/// <param name="Balance">What the account holds today.</param>
/// <param name="LastUsedAt">When the account was last posted to, or
/// nothing when it was never.</param>
/// <param name="PaymentMethodUid">The payment method that takes money into
/// the account, or nothing when none does.</param>
/// <param name="PaymentMethodName">Its name, empty when none does.</param>
/// <param name="MethodSelectable">Whether cashiers may pick that method,
/// false while none does.</param>
/// <param name="SettlesIntoUid">The cash account a card account's takings
/// settle into, or nothing when none does.</param>
/// <param name="Status">Whether the account takes postings.</param>
/// <param name="IsCashAccount">Whether the account is the branch's float,
/// which is locked: it cannot be archived or removed. The check is the
/// account's own kind, not the system key a remapped account may no longer
/// carry.</param>
public sealed record MoneyAccountRow(
    Guid Uid,
    string Name,
    AccountKind Kind,
    string BankName,
    Money Balance,
    DateTimeOffset? LastUsedAt,
    Guid? PaymentMethodUid,
    string PaymentMethodName,
    bool MethodSelectable,
    Guid? SettlesIntoUid,
    FinancialAccountStatus Status,
    bool IsCashAccount)
{
    /// <summary>The card processor's cut, in percent. Only meaningful for a
    /// card account; zero means no cut.</summary>
    public decimal CardFeeHundredths { get; init; }

    /// <summary>After how many days a card account becomes receivable.</summary>
    public int SettleAfterDays { get; init; }

    /// <summary>How a card account's takings reach their bank account.
    /// </summary>
    public CardSettlementMode SettleMode { get; init; } = CardSettlementMode.Net;

    /// <summary>Whether sales can take money from the account.</summary>
    public bool IsSelling => MethodSelectable;

    /// <summary>Whether the account sits with a bank, so a bank-account row
    /// reports the bank's name.</summary>
    public bool HasBank => !string.IsNullOrWhiteSpace(BankName);

    /// <summary>Whether the account is the branch's float, the account the
    /// register is always balanced against and which nothing may archive or
    /// remove. Read off the account, not off the system key a remapped
    /// account may no longer carry.</summary>
    public bool IsCash => IsCashAccount;

    /// <summary>Whether the account takes postings, the state its row
    /// styles itself from.</summary>
    public bool IsActive => Status.Accepts();
}
