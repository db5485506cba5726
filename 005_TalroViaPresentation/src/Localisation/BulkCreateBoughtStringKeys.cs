namespace TalroVia.Presentation.Localisation;

using TalroVia.Core.Editions;

/// <summary>
/// <para>
/// The string keys bulk-create's bought-stock step speaks, all under <c>bulk_create.bought.*</c>
/// (bar the column header): its column, its restrictions, the per-line reasons the step refuses
/// to record a line, the review card, paying, the result, retrying and the verdicts.
/// </para>
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public static class BulkCreateBoughtStringKeys
{
    // ---- the column and its restrictions ----------------------------------

    /// <summary>The column's header ("How many you bought").</summary>
    public static readonly ResourceKey ColumnBought = ResourceKey.For("bulk_create.column.bought_qty");

    /// <summary>
    /// The column's restriction tooltip: a row naming this column together with the opening
    /// column is refused.
    /// </summary>
    public static readonly ResourceKey RuleHasOpening = ResourceKey.For("bulk_create.bought.rule_has_opening");

    /// <summary>The opening column's restriction tooltip: the same refusal, read from the opening side.</summary>
    public static readonly ResourceKey RuleHasBought = ResourceKey.For("bulk_create.bought.rule_has_bought");

    /// <summary>The column's restriction tooltip on a row carrying a serial number.</summary>
    public static readonly ResourceKey RuleSerial = ResourceKey.For("bulk_create.bought.rule_serial");

    /// <summary>The column's option hint in the bar.</summary>
    public static readonly ResourceKey BarOption = ResourceKey.For("bulk_create.bought.bar_option");

    /// <summary>The line's problem when the same row also carries an opening quantity.</summary>
    public static readonly ResourceKey ProblemAndOpening = ResourceKey.For("bulk_create.bought.problem_and_opening");

    /// <summary>The line's problem when the quantity is not a positive number: zero or below.</summary>
    public static readonly ResourceKey ProblemNotPositive = ResourceKey.For("bulk_create.bought.problem_not_positive");

    /// <summary>
    /// The line's problem when the quantity carries more decimal places than the product's unit
    /// may hold.
    /// </summary>
    public static readonly ResourceKey ProblemTooManyDecimals =
        ResourceKey.For("bulk_create.bought.problem_too_many_decimals");

    /// <summary>
    /// The line's problem for a bought line with no unit cost: quantity alone would record the
    /// stock at nothing.
    /// </summary>
    public static readonly ResourceKey ProblemNeedsCost = ResourceKey.For("bulk_create.bought.problem_needs_cost");

    /// <summary>The line's problem when its product does not track stock.</summary>
    public static readonly ResourceKey ProblemNotStocked = ResourceKey.For("bulk_create.bought.problem_not_stocked");

    /// <summary>The line's problem when its product carries serial numbers.</summary>
    public static readonly ResourceKey ProblemSerial = ResourceKey.For("bulk_create.bought.problem_serial");

    /// <summary>The line's problem when its product is a tracked one.</summary>
    public static readonly ResourceKey ProblemTracked = ResourceKey.For("bulk_create.bought.problem_tracked");

    /// <summary>The line's problem when its name plainly names a medicine.</summary>
    public static readonly ResourceKey ProblemMedicine = ResourceKey.For("bulk_create.bought.problem_medicine");

    /// <summary>The line's problem for a family heading line.</summary>
    public static readonly ResourceKey ProblemFamilyHeading =
        ResourceKey.For("bulk_create.bought.problem_family_heading");

    /// <summary>The line's problem when the user is not permitted to record it.</summary>
    public static readonly ResourceKey ProblemNotPermitted = ResourceKey.For("bulk_create.bought.problem_not_permitted");

    // ---- the review line ----------------------------------------------------

    /// <summary>The review column's line: how much was bought ("buying 5").</summary>
    public static readonly ResourceKey ReviewLine = ResourceKey.For("bulk_create.bought.review_line");

    // ---- the create button ---------------------------------------------------

    /// <summary>The create button's label once a bought line makes the sheet a purchase.</summary>
    public static readonly ResourceKey CreateWithPurchase = ResourceKey.For("bulk_create.bought.create");

    // ---- the review card -----------------------------------------------------

    /// <summary>The card's title, its lead, the retry lead and its total.</summary>
    public static readonly ResourceKey CardTitle = ResourceKey.For("bulk_create.bought.card_title");
    /// <summary>
    /// The card lead is shown on a first attempt, and RetryLead takes its place when the purchase
    /// is being tried again.
    /// </summary>
    public static readonly ResourceKey CardLead = ResourceKey.For("bulk_create.bought.card_lead");
    /// <summary>
    /// The retry lead is the counterpart to CardLead and is read when a purchase is being retried.
    /// </summary>
    public static readonly ResourceKey RetryLead = ResourceKey.For("bulk_create.bought.retry_lead");
    /// <summary>
    /// The card's total line.
    /// </summary>
    public static readonly ResourceKey CardTotal = ResourceKey.For("bulk_create.bought.card_total");

    // ---- paying ---------------------------------------------------------------

    /// <summary>The pay step's title, notes and buttons.</summary>
    public static readonly ResourceKey PayTitle = ResourceKey.For("bulk_create.bought.pay_title");
    /// <summary>
    /// The standard pay note. PayNoteOwing is a separate text for when money is left owing.
    /// </summary>
    public static readonly ResourceKey PayNote = ResourceKey.For("bulk_create.bought.pay_note");
    /// <summary>
    /// PayNoteOwing is read in place of PayNote when money will be left owing.
    /// </summary>
    public static readonly ResourceKey PayNoteOwing = ResourceKey.For("bulk_create.bought.pay_note_owing");
    /// <summary>
    /// Confirm and confirm-on-retry are separate button texts, so a retried payment reads
    /// differently from a first one.
    /// </summary>
    public static readonly ResourceKey PayConfirm = ResourceKey.For("bulk_create.bought.pay_confirm");
    /// <summary>
    /// The confirm button's text when the payment is a retry.
    /// </summary>
    public static readonly ResourceKey PayConfirmRetry = ResourceKey.For("bulk_create.bought.pay_confirm_retry");
    /// <summary>
    /// The pay step's back button.
    /// </summary>
    public static readonly ResourceKey PayBack = ResourceKey.For("bulk_create.bought.pay_back");
    /// <summary>
    /// The text shown when something changed after the pay step was opened.
    /// </summary>
    public static readonly ResourceKey PayChanged = ResourceKey.For("bulk_create.bought.pay_changed");

    /// <summary>Said for a purchase that was refused before it was tried.</summary>
    public static readonly ResourceKey RefusedBeforeText = ResourceKey.For("bulk_create.bought.refused_before");

    // ---- the result -------------------------------------------------------------

    /// <summary>The result's lines: recorded, owed, already recorded, unbilled, not recorded, cannot retry.</summary>
    public static readonly ResourceKey ResultRecorded = ResourceKey.For("bulk_create.bought.result_recorded");
    /// <summary>
    /// Owed, already, unbilled, not recorded and cannot retry follow ResultRecorded as the result's
    /// lines, in the order the summary lists them.
    /// </summary>
    public static readonly ResourceKey ResultOwed = ResourceKey.For("bulk_create.bought.result_owed");
    /// <summary>
    /// Already is the result line for a purchase that was recorded before.
    /// </summary>
    public static readonly ResourceKey ResultAlready = ResourceKey.For("bulk_create.bought.result_already");
    /// <summary>
    /// The result line for a purchase with no bill against it.
    /// </summary>
    public static readonly ResourceKey ResultUnbilled = ResourceKey.For("bulk_create.bought.result_unbilled");
    /// <summary>
    /// The result line for a purchase that was not recorded. Why it was not recorded comes from the
    /// V keys below.
    /// </summary>
    public static readonly ResourceKey ResultNotRecorded = ResourceKey.For("bulk_create.bought.result_not_recorded");
    /// <summary>
    /// The result line when the purchase cannot be retried.
    /// </summary>
    public static readonly ResourceKey ResultCannotRetry = ResourceKey.For("bulk_create.bought.result_cannot_retry");

    // ---- retrying ---------------------------------------------------------------

    /// <summary>The retry panel's title, text, and the states of its button.</summary>
    public static readonly ResourceKey RetryTitle = ResourceKey.For("bulk_create.bought.retry_title");
    /// <summary>
    /// The retry panel's body text sits beside RetryTitle. Run unknown and clear retry note belong
    /// to the same panel.
    /// </summary>
    public static readonly ResourceKey RetryText = ResourceKey.For("bulk_create.bought.retry_text");
    /// <summary>
    /// The text shown when the outcome of the earlier run is not known.
    /// </summary>
    public static readonly ResourceKey RunUnknown = ResourceKey.For("bulk_create.bought.run_unknown");
    /// <summary>
    /// The note for clearing the retry.
    /// </summary>
    public static readonly ResourceKey ClearRetryNote = ResourceKey.For("bulk_create.bought.clear_retry_note");
    /// <summary>
    /// RetryOpen, RetryButton, RetryWorking, RetryDone and RetryUnknown are the button's states.
    /// Each state needs its own key so the label follows the state.
    /// </summary>
    public static readonly ResourceKey RetryOpen = ResourceKey.For("bulk_create.bought.retry_open");
    /// <summary>
    /// The retry button's idle label.
    /// </summary>
    public static readonly ResourceKey RetryButton = ResourceKey.For("bulk_create.bought.retry_button");
    /// <summary>
    /// The retry button's label while the retry is in progress.
    /// </summary>
    public static readonly ResourceKey RetryWorking = ResourceKey.For("bulk_create.bought.retry_working");
    /// <summary>
    /// The retry button's label once the retry is done.
    /// </summary>
    public static readonly ResourceKey RetryDone = ResourceKey.For("bulk_create.bought.retry_done");
    /// <summary>
    /// RetryUnknown is a button state. RunUnknown above is the panel text, a separate key.
    /// </summary>
    public static readonly ResourceKey RetryUnknown = ResourceKey.For("bulk_create.bought.retry_unknown");

    // ---- the verdicts -----------------------------------------------------------

    /// <summary>Why a purchase was not recorded, one key per reason.</summary>
    public static readonly ResourceKey VNotPermitted = ResourceKey.For("bulk_create.bought.v_not_permitted");
    /// <summary>
    /// Each verdict names one reason a purchase was not recorded. VOther is the catch-all, so a new
    /// reason needs its own key here or falls to VOther.
    /// </summary>
    public static readonly ResourceKey VTerms = ResourceKey.For("bulk_create.bought.v_terms");
    /// <summary>
    /// The verdict when no location was given.
    /// </summary>
    public static readonly ResourceKey VNoLocation = ResourceKey.For("bulk_create.bought.v_no_location");
    /// <summary>
    /// The verdict when the purchase has no lines.
    /// </summary>
    public static readonly ResourceKey VNoLines = ResourceKey.For("bulk_create.bought.v_no_lines");
    /// <summary>
    /// The verdict when the key has already been used.
    /// </summary>
    public static readonly ResourceKey VKeyUsed = ResourceKey.For("bulk_create.bought.v_key_used");
    /// <summary>
    /// The verdict when the recording failed.
    /// </summary>
    public static readonly ResourceKey VFailed = ResourceKey.For("bulk_create.bought.v_failed");
    /// <summary>
    /// The verdict for an insufficient amount.
    /// </summary>
    public static readonly ResourceKey VInsufficient = ResourceKey.For("bulk_create.bought.v_insufficient");
    /// <summary>
    /// The verdict when the amount exceeds what the drawer holds.
    /// </summary>
    public static readonly ResourceKey VExceedsDrawer = ResourceKey.For("bulk_create.bought.v_exceeds_drawer");
    /// <summary>
    /// The verdict when no series is available.
    /// </summary>
    public static readonly ResourceKey VNoSeries = ResourceKey.For("bulk_create.bought.v_no_series");
    /// <summary>
    /// The catch-all verdict for reasons without a key of their own.
    /// </summary>
    public static readonly ResourceKey VOther = ResourceKey.For("bulk_create.bought.v_other");
}
