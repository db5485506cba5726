/*
 * Holds the resource keys for the licence and account setup screen as static readonly fields. Each
 * key is built once, during type initialisation, by ResourceKey.For from a dotted string under the
 * "setup.licence" prefix. The fields are grouped by screen part: the tabs and cards, the rows of
 * three cards, value texts, the pricing and message actions, and the trial section. Most rows have
 * a label key and an explanation key, and some also have a synonyms key. Callers only read the
 * fields, and none of them is reassigned after initialisation.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>The Setup -> Licence &amp; Account area's keys.</summary>
public static class SetupLicenceStringKeys
{
    // --- Tabs & de bericht ---
    public static readonly ResourceKey TabLicence = ResourceKey.For("setup.licence.tab.licence");
    /// <summary>
    /// The two tab keys use the "tab" segment, and the four card keys below use "card", so a key's
    /// place on the screen shows in its string.
    /// </summary>
    public static readonly ResourceKey TabSubscriptions = ResourceKey.For("setup.licence.tab.subscriptions");
    public static readonly ResourceKey Note = ResourceKey.For("setup.licence.note");
    public static readonly ResourceKey CardLicence = ResourceKey.For("setup.licence.card.licence");
    public static readonly ResourceKey CardComputer = ResourceKey.For("setup.licence.card.computer");
    public static readonly ResourceKey CardSubscriptions = ResourceKey.For("setup.licence.card.subscriptions");
    /// <summary>
    /// The help card has no row keys in this class, unlike the licence, computer and subscriptions
    /// cards.
    /// </summary>
    public static readonly ResourceKey CardHelp = ResourceKey.For("setup.licence.card.help");

    // --- Rijen: "Licentie & Account" (Status / Bedrijf / Account / Verstrekt) ---
    public static readonly ResourceKey RowStateLabel = ResourceKey.For("setup.licence.row.state.label");
    /// <summary>
    /// The keys of one row differ only in their last segment. For the state row,
    /// "setup.licence.row.state." is followed by label, explanation or synonyms.
    /// </summary>
    public static readonly ResourceKey RowStateExplanation = ResourceKey.For("setup.licence.row.state.explanation");
    public static readonly ResourceKey RowStateSynonyms = ResourceKey.For("setup.licence.row.state.synonyms");
    /// <summary>
    /// The business row has only a label key and an explanation key, with no synonyms key, unlike
    /// the state and account rows.
    /// </summary>
    public static readonly ResourceKey RowBusinessLabel = ResourceKey.For("setup.licence.row.business.label");
    public static readonly ResourceKey RowBusinessExplanation = ResourceKey.For("setup.licence.row.business.explanation");
    public static readonly ResourceKey RowAccountLabel = ResourceKey.For("setup.licence.row.account.label");
    public static readonly ResourceKey RowAccountExplanation = ResourceKey.For("setup.licence.row.account.explanation");
    public static readonly ResourceKey RowAccountSynonyms = ResourceKey.For("setup.licence.row.account.synonyms");
    /// <summary>
    /// The issued row also has no synonyms key, so the licence card has two rows with synonyms and
    /// two without.
    /// </summary>
    public static readonly ResourceKey RowIssuedLabel = ResourceKey.For("setup.licence.row.issued.label");
    public static readonly ResourceKey RowIssuedExplanation = ResourceKey.For("setup.licence.row.issued.explanation");

    // --- Rijen: "Computer & Verlenging" ---
    public static readonly ResourceKey RowComputerLabel = ResourceKey.For("setup.licence.row.computer.label");
    /// <summary>
    /// The computer row has only a label key and an explanation key. Each of the three rows after
    /// it in this card adds a synonyms key.
    /// </summary>
    public static readonly ResourceKey RowComputerExplanation = ResourceKey.For("setup.licence.row.computer.explanation");
    /// <summary>
    /// Row names with more than one word use underscores in the string, such as device_code and
    /// last_check, while the fields use Pascal case, such as DeviceCode.
    /// </summary>
    public static readonly ResourceKey RowDeviceCodeLabel = ResourceKey.For("setup.licence.row.device_code.label");
    public static readonly ResourceKey RowDeviceCodeExplanation = ResourceKey.For("setup.licence.row.device_code.explanation");
    public static readonly ResourceKey RowDeviceCodeSynonyms = ResourceKey.For("setup.licence.row.device_code.synonyms");
    public static readonly ResourceKey RowComputerCodeLabel = ResourceKey.For("setup.licence.row.computer_code.label");
    public static readonly ResourceKey RowComputerCodeExplanation = ResourceKey.For("setup.licence.row.computer_code.explanation");
    public static readonly ResourceKey RowComputerCodeSynonyms = ResourceKey.For("setup.licence.row.computer_code.synonyms");
    /// <summary>
    /// This key sits among the computer code rows, but its string drops the "row" segment:
    /// "setup.licence.computer_code.unavailable" rather than "setup.licence.row.computer_code...".
    /// </summary>
    public static readonly ResourceKey ComputerCodeUnavailable = ResourceKey.For("setup.licence.computer_code.unavailable");
    public static readonly ResourceKey RowLastCheckLabel = ResourceKey.For("setup.licence.row.last_check.label");
    public static readonly ResourceKey RowLastCheckExplanation = ResourceKey.For("setup.licence.row.last_check.explanation");
    public static readonly ResourceKey RowLastCheckSynonyms = ResourceKey.For("setup.licence.row.last_check.synonyms");

    // --- Rijen: "Abonnementen" ---
    public static readonly ResourceKey RowMovingLabel = ResourceKey.For("setup.licence.row.moving.label");
    /// <summary>
    /// Each of the four subscription rows, moving, subscriptions, contact and pricing, has a full
    /// label, explanation and synonyms set.
    /// </summary>
    public static readonly ResourceKey RowMovingExplanation = ResourceKey.For("setup.licence.row.moving.explanation");
    public static readonly ResourceKey RowMovingSynonyms = ResourceKey.For("setup.licence.row.moving.synonyms");
    public static readonly ResourceKey RowSubscriptionsLabel = ResourceKey.For("setup.licence.row.subscriptions.label");
    public static readonly ResourceKey RowSubscriptionsExplanation = ResourceKey.For("setup.licence.row.subscriptions.explanation");
    public static readonly ResourceKey RowSubscriptionsSynonyms = ResourceKey.For("setup.licence.row.subscriptions.synonyms");
    public static readonly ResourceKey RowContactLabel = ResourceKey.For("setup.licence.row.contact.label");
    public static readonly ResourceKey RowContactExplanation = ResourceKey.For("setup.licence.row.contact.explanation");
    public static readonly ResourceKey RowContactSynonyms = ResourceKey.For("setup.licence.row.contact.synonyms");
    /// <summary>
    /// The pricing row's keys are separate from OpenPricing below. They share the word "pricing"
    /// but not a string segment, because the action key has no "row" part.
    /// </summary>
    public static readonly ResourceKey RowPricingLabel = ResourceKey.For("setup.licence.row.pricing.label");
    public static readonly ResourceKey RowPricingExplanation = ResourceKey.For("setup.licence.row.pricing.explanation");
    public static readonly ResourceKey RowPricingSynonyms = ResourceKey.For("setup.licence.row.pricing.synonyms");

    // --- Waarden ---
    public static readonly ResourceKey NotKnown = ResourceKey.For("setup.licence.value.not_known");
    /// <summary>
    /// These value keys share the "value" segment, while ComputerCodeUnavailable keeps its own
    /// "computer_code" segment.
    /// </summary>
    public static readonly ResourceKey NoAccount = ResourceKey.For("setup.licence.value.no_account");
    public static readonly ResourceKey NeverChecked = ResourceKey.For("setup.licence.value.never_checked");

    // --- De acties: "Open prijzen" & "Stuur een e-mail" ---
    public static readonly ResourceKey OpenPricing = ResourceKey.For("setup.licence.open_pricing");
    /// <summary>
    /// The action keys and their failure keys lie directly under "setup.licence", with no group
    /// segment, such as "setup.licence.pricing_failed".
    /// </summary>
    public static readonly ResourceKey PricingFailed = ResourceKey.For("setup.licence.pricing_failed");
    /// <summary>
    /// The name stands apart from the "Message" action heading above. Its string,
    /// "message_brarivan", must still match the resource entry exactly.
    /// </summary>
    public static readonly ResourceKey MessageBrarivan = ResourceKey.For("setup.licence.message_brarivan");
    /// <summary>
    /// MessageText and MessageFailed follow the plain "message_" naming, so only MessageBrarivan
    /// keeps an extra name part.
    /// </summary>
    public static readonly ResourceKey MessageText = ResourceKey.For("setup.licence.message_text");
    public static readonly ResourceKey MessageFailed = ResourceKey.For("setup.licence.message_failed");

    // --- De proefversie ---
    public static readonly ResourceKey TrialTitle = ResourceKey.For("setup.licence.trial.title");
    /// <summary>
    /// This is a key separate from TrialTitle. Nothing in this class chooses between the two
    /// titles.
    /// </summary>
    public static readonly ResourceKey TrialTitleLastDay = ResourceKey.For("setup.licence.trial.title_last_day");
    public static readonly ResourceKey TrialEnds = ResourceKey.For("setup.licence.trial.ends");
    public static readonly ResourceKey TrialNote = ResourceKey.For("setup.licence.trial.note");
    /// <summary>
    /// The bar label sits with the used and started keys in the "setup.licence.trial" group, and no
    /// key in this group has a label, explanation and synonyms set like the rows.
    /// </summary>
    public static readonly ResourceKey TrialBarLabel = ResourceKey.For("setup.licence.trial.bar_label");
    public static readonly ResourceKey TrialUsed = ResourceKey.For("setup.licence.trial.used");
    public static readonly ResourceKey TrialStarted = ResourceKey.For("setup.licence.trial.started");
    /// <summary>
    /// TrialActivate is the last trial key, and like the others it uses an underscore-free final
    /// segment.
    /// </summary>
    public static readonly ResourceKey TrialActivate = ResourceKey.For("setup.licence.trial.activate");
}
