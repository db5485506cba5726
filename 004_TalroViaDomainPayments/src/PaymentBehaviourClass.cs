namespace TalroVia.Domain.Payments;

/// <summary>
/// The behaviour shapes a Payment Method record's behaviour columns may hold: behaviour is
/// decided by the underlying columns, not by the method's name, so a shop may rename a method
/// without changing what it does.
/// </summary>
/// <remarks>
/// Nothing branches on a method's name. <see cref="Other"/> is a shape a caller must supply itself.
/// </remarks>
public enum PaymentBehaviourClass
{
    /// <summary>Physical cash.</summary>
    Cash = 1,

    /// <summary>A card settlement.</summary>
    BankCard = 2,

    /// <summary>Credit extended to a customer.</summary>
    Credit = 3,

    /// <summary>A prepaid balance.</summary>
    Prepaid = 4,

    /// <summary>A shape defined by explicitly provided behaviour columns.</summary>
    Other = 5,

    /// <summary>A card settlement that reaches its bank account after a delay.</summary>
    CardWithDelay = 6,

    /// <summary>Stock the customer trades in against the sale.</summary>
    TradeIn = 7,

    /// <summary>The system-managed exchange credit that funds a refund inside a new sale.</summary>
    SystemExchangeCredit = 8,

    /// <summary>A system method that is never offered at a till.</summary>
    Internal = 9,

    /// <summary>Money settled outside the store's own accounts.</summary>
    External = 10,

    /// <summary>Money paid back to the customer on a return.</summary>
    Refund = 11,

    /// <summary>Change handed back from an over-tender.</summary>
    Change = 12,

    /// <summary>A liability held in suspense until it is settled.</summary>
    SuspenseLiability = 13,

    // The other names callers use for the classes above; each shares its class's value, so a
    // stored class reads back the same whichever name wrote it.

    /// <summary>Cash under its other names.</summary>
    CashPayment = Cash,
    ImmediateFinancialEffect = Cash,

    /// <summary>A card or bank settlement under its other names.</summary>
    Card = BankCard,
    CardOrTransfer = BankCard,
    BankPayment = BankCard,
    Electronic = BankCard,
    DeferredSettlement = BankCard,

    /// <summary>Customer credit under its other names.</summary>
    CreditOnAccount = Credit,
    CreditAccount = Credit,
    Account = Credit,
    OpenDebt = Credit,
    ManualCredit = Credit,

    /// <summary>A prepaid balance under its other names.</summary>
    StoreCredit = Prepaid,
    CustomerStoreCredit = Prepaid,
    Deposit = Prepaid,
    Voucher = Prepaid,
    GiftVoucher = Prepaid,

    /// <summary>A shape of its own under its other name.</summary>
    Standard = Other,
}
