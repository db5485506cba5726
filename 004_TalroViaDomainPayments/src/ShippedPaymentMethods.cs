using TalroVia.Core.Capabilities;

namespace TalroVia.Domain.Payments;

/// <summary>The payment method codes the host expects from every installation, and the default set
/// the reference installation is seeded with (shipped selections are defaults, not logic branches).
/// Subsequent pages read these codes rather than hard-coding literals.</summary>
public static class ShippedPaymentMethods
{
    /// <summary>Cash takings, cash refunds and the drawer variance all follow this single method.</summary>
    public const string CashCode = "cash";

    /// <summary>The method a mobile wallet reference belongs to.</summary>
    public const string MobileWalletCode = "mobile_wallet";

    /// <summary>
    /// Instant store-credit customer method that can reclaim a returned invoice payment. This method
    /// is separate from legacy ledger-debit credit bills.
    /// </summary>
    public const string StoreCreditCode = "store_credit";

    /// <summary>The localisation key prefix every shipped method's <see cref="PaymentMethod.NameKey"/>
    /// is derived from: <c>payment.method.&lt;code&gt;</c>.</summary>
    public const string NameKeyPrefix = "payment.method.";

    // The shipped chart slots. A method's account code selects one of these designated chart roles.
    private const int AccountCash = 1000;
    /// <summary>
    /// Bank transfer and cheque share the bank slot; gift card and voucher share the prepaid slot.
    /// </summary>
    private const int AccountBank = 1100;
    private const int AccountCard = 1120;
    private const int AccountWallet = 1150;
    private const int AccountReceivable = 1200;
    private const int AccountPrepaid = 2100;
    private const int AccountStoreCredit = 2300;

    // The suggested shortcut keys.
    private const string CardShortcut = "ctrl+f5";
    private const string BankTransferShortcut = "ctrl+f6";
    private const string CreditShortcut = "ctrl+f7";
    /// <summary>
    /// Cash and the disabled methods other than credit have no shortcut; Method defaults the token
    /// to an empty string.
    /// </summary>
    private const string MobileWalletShortcut = "ctrl+f8";

    /// <summary>Builds the shipped defaults. Cheque, credit, gift card, store credit and voucher are
    /// seeded but disabled; the terminal installation enables them per site. Tendered limits, names
    /// and the reference field set are configuration: the store decides which of these appear at a
    /// till rather than this constructor.</summary>
    /// <param name="idGenerator">Assigns every method's stable UID.</param>
    public static IReadOnlyList<PaymentMethod> Build(IIdGenerator idGenerator)
    {
        ArgumentNullException.ThrowIfNull(idGenerator);
        // Incremented before each method, so display order runs 1 to 9 in list order; reordering
        // the list reorders the till.
        var order = 0;

        return
        [
            Method(idGenerator, CashCode, PaymentBehaviourClass.Cash, ++order, enabled: true, AccountCash),
            Reference(Method(idGenerator, "card", PaymentBehaviourClass.BankCard, ++order, enabled: true, AccountCard, shortcut: CardShortcut),
                Field("card_last4", "card_last4", required: false, 1),
                Field("terminal_ref", "terminal_ref", required: false, 2)),
            Reference(Method(idGenerator, "bank_transfer", PaymentBehaviourClass.BankCard, ++order, enabled: true, AccountBank, shortcut: BankTransferShortcut),
                Field("bank_name", "bank_name", required: true, 1),
                Field("transaction_id", "transaction_id", required: false, 2)),
            Wallet(idGenerator, MobileWalletCode, ++order),
            Reference(Method(idGenerator, "cheque", PaymentBehaviourClass.BankCard, ++order, enabled: false, AccountBank),
                Field("cheque_number", "cheque_number", required: true, 1),
                Field("bank_name", "bank_name", required: true, 2),
                Field("cheque_date", "cheque_date", required: true, 3)),
            Method(idGenerator, "credit", PaymentBehaviourClass.Credit, ++order, enabled: false, AccountReceivable, shortcut: CreditShortcut),
            Reference(Method(idGenerator, "gift_card", PaymentBehaviourClass.Prepaid, ++order, enabled: false, AccountPrepaid),
                Field("card_number", "card_number", required: true, 1)),
            Method(idGenerator, StoreCreditCode, PaymentBehaviourClass.Prepaid, ++order, enabled: false, AccountStoreCredit),
            Method(idGenerator, "voucher", PaymentBehaviourClass.Other, ++order, enabled: false, AccountPrepaid),
        ];
    }

    /// <summary>
    /// The wallet is built like the card methods but posts to the wallet slot and asks only for an
    /// optional transaction id.
    /// </summary>
    private static PaymentMethod Wallet(IIdGenerator idGenerator, string code, int order) =>
        Reference(Method(idGenerator, code, PaymentBehaviourClass.BankCard, order, enabled: true, AccountWallet, shortcut: MobileWalletShortcut),
            Field("transaction_id", "transaction_id", required: false, 1));

    /// <summary>
    /// Every method takes its behaviour from its class defaults and its name key from the code, so
    /// renaming a code also changes its localisation key.
    /// </summary>
    private static PaymentMethod Method(
        IIdGenerator idGenerator,
        string code,
        PaymentBehaviourClass behaviourClass,
        int order,
        bool enabled,
        int accountCode,
        string shortcut = "") => new()
    {
        Uid = idGenerator.NewId(),
        Code = code,
        NameKey = NameKeyPrefix + code,
        BehaviourClass = behaviourClass,
        Behaviour = PaymentMethod.WithClassDefaults(behaviourClass),
        AccountCode = accountCode,
        DisplayOrder = order,
        IsEnabled = enabled,
        ShortcutToken = shortcut,
    };

    /// <summary>
    /// Returns a copy with the fields replaced; the field array is stored as given, in the order
    /// written.
    /// </summary>
    private static PaymentMethod Reference(PaymentMethod method, params PaymentReferenceField[] fields) =>
        method with { ReferenceFields = fields };

    /// <summary>
    /// Label keys are "payment.reference." plus the suffix, which here always equals the field
    /// code.
    /// </summary>
    private static PaymentReferenceField Field(string code, string labelSuffix, bool required, int order) =>
        new(code, "payment.reference." + labelSuffix, required, order);
}
