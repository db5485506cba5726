using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The English strings the add-by-hand credit pages show
/// outside the table — the lead sentence of the record-payment form,
/// each of its figures, the labels, the refusals and the confirmation.
/// Keys in the <c>credit.*</c> namespace; each is
/// registered in the English pack the app boots with.
///
/// Shared by the record-received page and the set-limit page so the
/// standing sentence of a khata and its two pages read the same.
/// </summary>
[EditionFeature(Feature.CreditMayGoOverLimit)]
public static class CreditPageStringKeys
{
    /// <summary>
    /// Each string here must match the English pack's entry exactly. Renaming the C# field is
    /// harmless, but changing the quoted key breaks the lookup unless the pack is changed too.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("credit.action.cancel");
    public static readonly ResourceKey Close = ResourceKey.For("credit.action.close");
    public static readonly ResourceKey Save = ResourceKey.For("credit.action.save");
    /// <summary>
    /// The key-hint labels have their own keys under credit.key.*, separate from the action words
    /// above them.
    /// </summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("credit.key.escape");
    public static readonly ResourceKey KeyEnter = ResourceKey.For("credit.key.enter");

    // ---- the shared bits

    public static readonly ResourceKey Note = ResourceKey.For("credit.field.note");

    // ---- BalanceWords · the in-words balance reading

    /// <summary>The khata words while the customer owes the shop — <c>You get {0}</c>.</summary>
    public static readonly ResourceKey BalanceOwesYou = ResourceKey.For("credit.balance.owes-you");

    /// <summary>The khata words while the shop owes the customer — <c>You give {0}</c>.</summary>
    public static readonly ResourceKey BalanceYouOwe = ResourceKey.For("credit.balance.you-owe");

    /// <summary>The khata words for a settled account — <c>Settled in full</c>.</summary>
    public static readonly ResourceKey BalanceSettled = ResourceKey.For("credit.balance.settled");

    /// <summary>
    /// These refusals sit under credit.refused.* because either page can raise them. Refusals that
    /// belong only to the payment form live under credit.receive.refused.* further down.
    /// </summary>
    public static readonly ResourceKey AmountUnreadable = ResourceKey.For("credit.refused.amount-unreadable");
    public static readonly ResourceKey UnknownCustomer = ResourceKey.For("credit.refused.unknown-customer");
    public static readonly ResourceKey NotPermitted = ResourceKey.For("credit.refused.not-permitted");

    // ---- the record-payment form

    public static readonly ResourceKey ReceiveTitle = ResourceKey.For("credit.receive.title");
    /// <summary>
    /// These form labels share the credit.receive.* prefix with the preview, refusal and
    /// confirmation keys that follow.
    /// </summary>
    public static readonly ResourceKey ReceiveAmount = ResourceKey.For("credit.receive.amount");
    public static readonly ResourceKey ReceiveMethod = ResourceKey.For("credit.receive.method");
    public static readonly ResourceKey ReceiveSubmit = ResourceKey.For("credit.receive.submit");
    /// <summary>
    /// This is kept apart from ReceiveSubmit so the button can carry the amount when one is entered
    /// and fall back to the plain verb when none is.
    /// </summary>
    public static readonly ResourceKey ReceiveSubmitAmount = ResourceKey.For("credit.receive.submit-amount");

    /// <summary>The live preview's three positions — still owing, cleared, gone over.</summary>
    public static readonly ResourceKey PreviewStillOwes = ResourceKey.For("credit.receive.preview.still-owes");
    /// <summary>
    /// The summary above names three positions, but five keys follow. The last two are extra
    /// wordings alongside those three, not further positions.
    /// </summary>
    public static readonly ResourceKey PreviewClears = ResourceKey.For("credit.receive.preview.clears");
    public static readonly ResourceKey PreviewOverpays = ResourceKey.For("credit.receive.preview.overpays");
    /// <summary>
    /// This key and the next are declared beside the three named positions, and each must be a
    /// distinct entry in the pack.
    /// </summary>
    public static readonly ResourceKey PreviewInCredit = ResourceKey.For("credit.receive.preview.in-credit");
    public static readonly ResourceKey PreviewFromSettled = ResourceKey.For("credit.receive.preview.from-settled");

    /// <summary>
    /// These refusals belong to the payment form alone, so they are nested under
    /// credit.receive.refused.* rather than the shared credit.refused.*.
    /// </summary>
    public static readonly ResourceKey ReceiveAmountRequired = ResourceKey.For("credit.receive.refused.amount-required");
    public static readonly ResourceKey ReceiveNoMethod = ResourceKey.For("credit.receive.refused.no-method");
    public static readonly ResourceKey ReceiveBackdating = ResourceKey.For("credit.receive.refused.backdating");

    // ---- the confirmation

    public static readonly ResourceKey ReceiveDone = ResourceKey.For("credit.receive.done");
    /// <summary>
    /// Offered with the confirmation. It sits under credit.receive.*, not credit.receipt.*, where
    /// the printed receipt's own wording lives.
    /// </summary>
    public static readonly ResourceKey PrintReceipt = ResourceKey.For("credit.receive.print-receipt");

    // ---- the payment's printed proof · ReceiptPrinter
    //      The standing sentence above it is BalanceWords' vocabulary.

    public static readonly ResourceKey ReceiptHeading = ResourceKey.For("credit.receipt.heading");
    /// <summary>
    /// The receipt's lines use the credit.receipt.* prefix. Its standing sentence is not repeated
    /// here but reuses the BalanceWords keys.
    /// </summary>
    public static readonly ResourceKey ReceiptAmount = ResourceKey.For("credit.receipt.amount");
    public static readonly ResourceKey ReceiptBalance = ResourceKey.For("credit.receipt.balance");

    // ---- the set-limit form

    public static readonly ResourceKey LimitTitle = ResourceKey.For("credit.limit.title");
    /// <summary>
    /// These figures read back the current standing above the ceiling choice.
    /// </summary>
    public static readonly ResourceKey LimitSubtitle = ResourceKey.For("credit.limit.subtitle");
    public static readonly ResourceKey LimitOwesNow = ResourceKey.For("credit.limit.owes-now");
    /// <summary>
    /// Room left and over-by (next) are two separate keys, so the page picks one by which side of
    /// the ceiling the standing sits on, rather than showing a negative room.
    /// </summary>
    public static readonly ResourceKey LimitRoomLeft = ResourceKey.For("credit.limit.room-left");
    /// <summary>The standing is already past the ceiling — <c>{0}</c> over it.</summary>
    public static readonly ResourceKey LimitOverBy = ResourceKey.For("credit.limit.over-by");

    /// <summary>
    /// The mode label and its hint come before the none/some segments they introduce.
    /// </summary>
    public static readonly ResourceKey LimitMode = ResourceKey.For("credit.limit.mode");
    public static readonly ResourceKey LimitModeHint = ResourceKey.For("credit.limit.mode-hint");
    /// <summary>The segmented choice that completes the two-way toggle.</summary>
    public static readonly ResourceKey LimitNone = ResourceKey.For("credit.limit.none");
    /// <summary>
    /// The amount label belongs with the "some" segment, where a ceiling figure is entered.
    /// </summary>
    public static readonly ResourceKey LimitSome = ResourceKey.For("credit.limit.some");
    public static readonly ResourceKey LimitAmount = ResourceKey.For("credit.limit.amount");

    /// <summary>
    /// There is one key per policy. Adding a policy means adding a key here and an entry in the
    /// pack.
    /// </summary>
    public static readonly ResourceKey LimitPolicy = ResourceKey.For("credit.limit.policy");
    public static readonly ResourceKey PolicyWarn = ResourceKey.For("credit.limit.policy.warn");
    public static readonly ResourceKey PolicyApproval = ResourceKey.For("credit.limit.policy.approval");
    public static readonly ResourceKey PolicyBlock = ResourceKey.For("credit.limit.policy.block");

    /// <summary>
    /// The sentence that reads the ceiling back as it will apply — each
    /// <c>{0}</c> a number that is never hidden.
    /// </summary>
    public static readonly ResourceKey LimitSentence = ResourceKey.For("credit.limit.sentence");
    /// <summary>
    /// This is the read-back variant for a standing already past the ceiling, and the next is the
    /// variant whose figure is not shown. Each is a separate pack entry.
    /// </summary>
    public static readonly ResourceKey LimitSentenceOver = ResourceKey.For("credit.limit.sentence-over");
    public static readonly ResourceKey LimitSentenceHidden = ResourceKey.For("credit.limit.sentence-hidden");

    /// <summary>The ceiling fits no rule — 0 or less — so it says so rather than apply one.</summary>
    public static readonly ResourceKey LimitSentenceZero = ResourceKey.For("credit.limit.sentence-zero");

    /// <summary>A khata with a Limit but no Limits toggle — standing owed, no ceiling applied.</summary>
    public static readonly ResourceKey LimitSentenceUnlimited = ResourceKey.For("credit.limit.sentence-unlimited");
    /// <summary>
    /// This is the unlimited sentence's counterpart for when the figure is not shown, mirroring
    /// LimitSentenceHidden.
    /// </summary>
    public static readonly ResourceKey LimitSentenceUnlimitedHidden = ResourceKey.For("credit.limit.sentence-unlimited-hidden");

    /// <summary>
    /// The refusal for a walk-in customer sits with the set-limit form's keys under
    /// credit.limit.refused.*.
    /// </summary>
    public static readonly ResourceKey LimitWalkIn = ResourceKey.For("credit.limit.refused.walk-in");

    // ---- the inherited ceiling — from the customer's group or the shop

    public static readonly ResourceKey LimitInherit = ResourceKey.For("credit.limit.inherit");
    /// <summary>
    /// These two name where an inherited ceiling comes from, and they pair with FactFromGroup and
    /// FactFromShop below.
    /// </summary>
    public static readonly ResourceKey SourceGroup = ResourceKey.For("credit.limit.source-group");
    public static readonly ResourceKey SourceShop = ResourceKey.For("credit.limit.source-shop");
    /// <summary>
    /// The inherited sentences mirror the direct ones (plain, over, hidden, zero) one for one. A
    /// new direct variant likely needs an inherit twin.
    /// </summary>
    public static readonly ResourceKey LimitSentenceInherit = ResourceKey.For("credit.limit.sentence-inherit");
    public static readonly ResourceKey LimitSentenceInheritOver = ResourceKey.For("credit.limit.sentence-inherit-over");
    public static readonly ResourceKey LimitSentenceInheritHidden = ResourceKey.For("credit.limit.sentence-inherit-hidden");
    public static readonly ResourceKey LimitSentenceInheritZero = ResourceKey.For("credit.limit.sentence-inherit-zero");
    /// <summary>
    /// These fact lines give the source of an inherited ceiling in the page's figures, alongside
    /// the Source* labels.
    /// </summary>
    public static readonly ResourceKey FactFromGroup = ResourceKey.For("credit.limit.fact-from-group");
    public static readonly ResourceKey FactFromShop = ResourceKey.For("credit.limit.fact-from-shop");
}
