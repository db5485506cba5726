/*
 * Holds one static readonly ResourceKey for each piece of text on the Setup numbering screen, each
 * built once by ResourceKey.For from a dotted string starting with "setup.numbering.". Two
 * switches turn backend values into these keys. Refusal maps a NextNumberVerdict to the line shown
 * for the next-number check: four verdicts have a key, and every other value gives null, so the
 * caller shows nothing. Cause maps a NumberingGapCause to the key for a gap row and never returns
 * null: a cause it does not list throws ArgumentOutOfRangeException carrying that value. Both
 * methods only read fields, and the type's static initialiser sets those before either method can
 * run.
 */
using System;
using TalroVia.Core.Numbering;
using TalroVia.Application.Numbering;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The key for every sentence the Setup numbering screen shows, one key each,
/// and the one conversion from a backend verdict to the line the user reads.
/// </summary>
public static class SetupNumberingStringKeys
{
    // ─── Shape of the screen's two tabs ───
	public static readonly ResourceKey TabNumbers = ResourceKey.For("setup.numbering.tab.numbers");
	/// <summary>
	/// The missing-numbers tab's own wording is split over two blocks below: MissingLabel and
	/// MissingHint, then a longer run starting at MissingSeries.
	/// </summary>
	public static readonly ResourceKey TabMissing = ResourceKey.For("setup.numbering.tab.missing");

	// ─── The four fields of the rule ───
	public static readonly ResourceKey StartsWithLabel = ResourceKey.For("setup.numbering.starts_with.label");
	/// <summary>
	/// The StartsWith, EndsWith, Digits, Next and Again controls each have a Label key and a Hint
	/// key on the same stem, such as starts_with.label and starts_with.hint.
	/// </summary>
	public static readonly ResourceKey StartsWithHint = ResourceKey.For("setup.numbering.starts_with.hint");
	public static readonly ResourceKey EndsWithLabel = ResourceKey.For("setup.numbering.ends_with.label");
	public static readonly ResourceKey EndsWithHint = ResourceKey.For("setup.numbering.ends_with.hint");
	public static readonly ResourceKey DigitsLabel = ResourceKey.For("setup.numbering.digits.label");
	public static readonly ResourceKey DigitsHint = ResourceKey.For("setup.numbering.digits.hint");
	/// <summary>
	/// Refusal picks among the verdict keys further down to answer the check on this field.
	/// </summary>
	public static readonly ResourceKey NextLabel = ResourceKey.For("setup.numbering.next.label");
	public static readonly ResourceKey NextHint = ResourceKey.For("setup.numbering.next.hint");
	public static readonly ResourceKey AgainLabel = ResourceKey.For("setup.numbering.again.label");
	public static readonly ResourceKey AgainHint = ResourceKey.For("setup.numbering.again.hint");

	// ─── The fifth control, restoring what was shipped ───
	public static readonly ResourceKey RestoreLabel = ResourceKey.For("setup.numbering.restore.label");
	/// <summary>
	/// This key names the restore control on the form. The panel has its own run of keys, from
	/// restore.title through restore.failed.
	/// </summary>
	public static readonly ResourceKey RestoreHint = ResourceKey.For("setup.numbering.restore.hint");

	// ─── The missing-numbers tab ───
	public static readonly ResourceKey MissingLabel = ResourceKey.For("setup.numbering.missing.label");
	/// <summary>
	/// These keys are missing.label and missing.hint. They share the missing. stem with the
	/// gap-list block from MissingSeries on, though they are declared apart from it.
	/// </summary>
	public static readonly ResourceKey MissingHint = ResourceKey.For("setup.numbering.missing.hint");

	/// <summary>
	/// ListTitle here and ListHint further down share the list. stem, though they are declared far
	/// apart.
	/// </summary>
	public static readonly ResourceKey ListTitle = ResourceKey.For("setup.numbering.list.title");
	public static readonly ResourceKey ColumnLast = ResourceKey.For("setup.numbering.column.last");
	public static readonly ResourceKey NoneYet = ResourceKey.For("setup.numbering.none_yet");
	public static readonly ResourceKey ChangeName = ResourceKey.For("setup.numbering.change_name");
	public static readonly ResourceKey Close = ResourceKey.For("setup.numbering.close");

	// ─── The line that writes the prefix out in full ───
	public static readonly ResourceKey PiecesHeading = ResourceKey.For("setup.numbering.pieces.heading");
	/// <summary>
	/// PieceName is for one piece. The words for each kind of piece are declared later as
	/// PieceBranch through PieceDay, keyed pieces.word_*.
	/// </summary>
	public static readonly ResourceKey PieceName = ResourceKey.For("setup.numbering.pieces.name");
	public static readonly ResourceKey LooksDifferent = ResourceKey.For("setup.numbering.looks_different");

	// ─── What the "Number to use next" check says back ───
	public static readonly ResourceKey NextUsed = ResourceKey.For("setup.numbering.next.used");
	/// <summary>
	/// Returned by Refusal for NextNumberVerdict.BelowStartingNumber.
	/// </summary>
	public static readonly ResourceKey NextBelowStart = ResourceKey.For("setup.numbering.next.below_start");
	/// <summary>
	/// NextUsed, NextBelowStart, NextOutOfRange and NextFailed are the four keys Refusal can
	/// return, one per verdict. For example, a verdict of OutOfRange yields this key.
	/// </summary>
	public static readonly ResourceKey NextOutOfRange = ResourceKey.For("setup.numbering.next.out_of_range");
	/// <summary>
	/// This key is not among those Refusal returns. Refusal gives NextNumberVerdict.Invalid the
	/// NextFailed key instead.
	/// </summary>
	public static readonly ResourceKey NextNotANumber = ResourceKey.For("setup.numbering.next.not_a_number");
	/// <summary>
	/// NextSaved is also outside Refusal's mapping.
	/// </summary>
	public static readonly ResourceKey NextSaved = ResourceKey.For("setup.numbering.next.saved");
	/// <summary>
	/// Refusal returns this key for NextNumberVerdict.Invalid, so an Invalid verdict and any other
	/// use of NextFailed show the same line.
	/// </summary>
	public static readonly ResourceKey NextFailed = ResourceKey.For("setup.numbering.next.failed");

	// ─── The "Restore the shipped format" panel ───
	public static readonly ResourceKey RestoreTitle = ResourceKey.For("setup.numbering.restore.title");
	/// <summary>
	/// These are the restore panel's keys, from title through the outcome lines Done, Same, None
	/// and Failed. Nothing in this class decides which outcome shows.
	/// </summary>
	public static readonly ResourceKey RestoreNote = ResourceKey.For("setup.numbering.restore.note");
	public static readonly ResourceKey RestoreConfirm = ResourceKey.For("setup.numbering.restore.confirm");
	public static readonly ResourceKey RestoreCancel = ResourceKey.For("setup.numbering.restore.cancel");
	public static readonly ResourceKey RestoreNow = ResourceKey.For("setup.numbering.restore.now");
	public static readonly ResourceKey RestoreShipped = ResourceKey.For("setup.numbering.restore.shipped");
	public static readonly ResourceKey RestoreDone = ResourceKey.For("setup.numbering.restore.done");
	public static readonly ResourceKey RestoreSame = ResourceKey.For("setup.numbering.restore.same");
	public static readonly ResourceKey RestoreNone = ResourceKey.For("setup.numbering.restore.none");
	public static readonly ResourceKey RestoreFailed = ResourceKey.For("setup.numbering.restore.failed");
	/// <summary>
	/// This key is setup.numbering.not_permitted, sitting directly on the screen stem rather than
	/// under restore., even though it is declared with the panel.
	/// </summary>
	public static readonly ResourceKey NotPermitted = ResourceKey.For("setup.numbering.not_permitted");

	// ─── The missing-numbers tab ───
	public static readonly ResourceKey MissingSeries = ResourceKey.For("setup.numbering.missing.series");
	/// <summary>
	/// Current, previous and all each have their own period key. PeriodLabel and PeriodRange are
	/// separate keys beside them.
	/// </summary>
	public static readonly ResourceKey MissingPeriod = ResourceKey.For("setup.numbering.missing.period");
	public static readonly ResourceKey PeriodCurrent = ResourceKey.For("setup.numbering.missing.period_current");
	public static readonly ResourceKey PeriodPrevious = ResourceKey.For("setup.numbering.missing.period_previous");
	public static readonly ResourceKey PeriodAll = ResourceKey.For("setup.numbering.missing.period_all");
	public static readonly ResourceKey PeriodLabel = ResourceKey.For("setup.numbering.missing.period_label");
	public static readonly ResourceKey PeriodRange = ResourceKey.For("setup.numbering.missing.period_range");
	/// <summary>
	/// The gap list's column headings, all keyed missing.column_*.
	/// </summary>
	public static readonly ResourceKey GapColumnNumbers = ResourceKey.For("setup.numbering.missing.column_numbers");
	public static readonly ResourceKey GapColumnCount = ResourceKey.For("setup.numbering.missing.column_count");
	public static readonly ResourceKey GapColumnWhat = ResourceKey.For("setup.numbering.missing.column_what");
	public static readonly ResourceKey GapColumnWhy = ResourceKey.For("setup.numbering.missing.column_why");
	public static readonly ResourceKey GapRange = ResourceKey.For("setup.numbering.missing.range");
	/// <summary>
	/// These are the five keys Cause returns, one per NumberingGapCause member it lists. For
	/// example, StillScanning gives CauseNotSearched, keyed cause.not_searched, so the member's
	/// name and the key's name differ. A value outside these five makes Cause throw rather than
	/// fall back to one of them.
	/// </summary>
	public static readonly ResourceKey CauseUnexplained = ResourceKey.For("setup.numbering.cause.unexplained");
	public static readonly ResourceKey CauseArchived = ResourceKey.For("setup.numbering.cause.archived");
	public static readonly ResourceKey CauseNotSearched = ResourceKey.For("setup.numbering.cause.not_searched");
	public static readonly ResourceKey CauseReconfigured = ResourceKey.For("setup.numbering.cause.reconfigured");
	public static readonly ResourceKey CauseOverridden = ResourceKey.For("setup.numbering.cause.overridden");
	/// <summary>
	/// These fields are keyed missing.none, missing.choose, missing.failed and missing.check. Only
	/// the string reaches ResourceKey.For, so lookups go by it and not by the field name.
	/// </summary>
	public static readonly ResourceKey NoGaps = ResourceKey.For("setup.numbering.missing.none");
	public static readonly ResourceKey ChooseSeries = ResourceKey.For("setup.numbering.missing.choose");
	public static readonly ResourceKey CheckFailed = ResourceKey.For("setup.numbering.missing.failed");
	public static readonly ResourceKey CheckAgain = ResourceKey.For("setup.numbering.missing.check");
	/// <summary>
	/// Each note under missing.note_* is its own key. This class says nothing about when any of
	/// them shows.
	/// </summary>
	public static readonly ResourceKey NoteVoided = ResourceKey.For("setup.numbering.missing.note_voided");
	public static readonly ResourceKey NoteHead = ResourceKey.For("setup.numbering.missing.note_head");
	public static readonly ResourceKey NoteTail = ResourceKey.For("setup.numbering.missing.note_tail");
	public static readonly ResourceKey NoteDisagree = ResourceKey.For("setup.numbering.missing.note_disagree");
	public static readonly ResourceKey NoteNotSearched = ResourceKey.For("setup.numbering.missing.note_not_searched");

	/// <summary>
	/// Keyed missing.no_figure, so it belongs to the missing-numbers group despite where it is
	/// declared.
	/// </summary>
	public static readonly ResourceKey NoFigure = ResourceKey.For("setup.numbering.missing.no_figure");

	/// <summary>
	/// From here on no headings group the keys. Their stems (group., idle., pieces., missing.) show
	/// which part of the screen each belongs to.
	/// </summary>
	public static readonly ResourceKey Editing = ResourceKey.For("setup.numbering.editing");
	public static readonly ResourceKey GroupSelling = ResourceKey.For("setup.numbering.group.selling");
	public static readonly ResourceKey GroupBuying = ResourceKey.For("setup.numbering.group.buying");
	public static readonly ResourceKey GroupMoney = ResourceKey.For("setup.numbering.group.money");
	public static readonly ResourceKey GroupStaff = ResourceKey.For("setup.numbering.group.staff");
	/// <summary>
	/// There is one key for a count of one and one for many. Nothing in this class picks between
	/// them, so the caller chooses by the count.
	/// </summary>
	public static readonly ResourceKey GroupCountOne = ResourceKey.For("setup.numbering.group.count_one");
	public static readonly ResourceKey GroupCountMany = ResourceKey.For("setup.numbering.group.count_many");
	public static readonly ResourceKey ListHint = ResourceKey.For("setup.numbering.list.hint");
    public static readonly ResourceKey IdleTitle = ResourceKey.For("setup.numbering.idle.title");
    public static readonly ResourceKey IdleHint = ResourceKey.For("setup.numbering.idle.hint");
    /// <summary>
    /// The Anatomy fields are keyed under idle., not anatomy., so searching the key strings for the
    /// field name will not find them.
    /// </summary>
    public static readonly ResourceKey AnatomyStartsNote = ResourceKey.For("setup.numbering.idle.starts_note");
    public static readonly ResourceKey AnatomyCount = ResourceKey.For("setup.numbering.idle.count");
    public static readonly ResourceKey AnatomyCountNote = ResourceKey.For("setup.numbering.idle.count_note");
    public static readonly ResourceKey AnatomyEndsNote = ResourceKey.For("setup.numbering.idle.ends_note");
    public static readonly ResourceKey AnatomyNone = ResourceKey.For("setup.numbering.idle.none");
    public static readonly ResourceKey RuleGiven = ResourceKey.For("setup.numbering.idle.rule_given");
    public static readonly ResourceKey RuleTwice = ResourceKey.For("setup.numbering.idle.rule_twice");
    public static readonly ResourceKey RuleRecorded = ResourceKey.For("setup.numbering.idle.rule_recorded");
    public static readonly ResourceKey GapsTitle = ResourceKey.For("setup.numbering.idle.gaps_title");
    public static readonly ResourceKey GapsLead = ResourceKey.For("setup.numbering.idle.gaps_lead");
    public static readonly ResourceKey GapsText = ResourceKey.For("setup.numbering.idle.gaps_text");
    /// <summary>
    /// Keyed setup.numbering.shipped_now, directly on the screen stem, and separate from
    /// RestoreShipped in the restore panel.
    /// </summary>
    public static readonly ResourceKey ShippedNow = ResourceKey.For("setup.numbering.shipped_now");
    /// <summary>
    /// Keyed pieces.word_*, on the same pieces. stem as PieceName and PiecesHeading higher up.
    /// </summary>
    public static readonly ResourceKey PieceBranch = ResourceKey.For("setup.numbering.pieces.word_branch");
    public static readonly ResourceKey PieceRegister = ResourceKey.For("setup.numbering.pieces.word_register");
    public static readonly ResourceKey PieceYear = ResourceKey.For("setup.numbering.pieces.word_year");
    public static readonly ResourceKey PieceMonth = ResourceKey.For("setup.numbering.pieces.word_month");
    public static readonly ResourceKey PieceDay = ResourceKey.For("setup.numbering.pieces.word_day");
    /// <summary>
    /// Status and verdict keys for the gap list, keyed under missing.
    /// </summary>
    public static readonly ResourceKey StatusLook = ResourceKey.For("setup.numbering.missing.status_look");
    public static readonly ResourceKey StatusExplained = ResourceKey.For("setup.numbering.missing.status_explained");
    /// <summary>
    /// VerdictLookOne and VerdictLookMany split the one and many forms, like GroupCountOne and
    /// GroupCountMany.
    /// </summary>
    public static readonly ResourceKey VerdictLookOne = ResourceKey.For("setup.numbering.missing.verdict_look_one");
    public static readonly ResourceKey VerdictLookMany = ResourceKey.For("setup.numbering.missing.verdict_look_many");
    public static readonly ResourceKey VerdictLookText = ResourceKey.For("setup.numbering.missing.verdict_look_text");
    /// <summary>
    /// A lead and its text are two keys here, as GapsLead and GapsText are.
    /// </summary>
    public static readonly ResourceKey VerdictExplainedLead = ResourceKey.For("setup.numbering.missing.verdict_explained_lead");
    public static readonly ResourceKey VerdictExplainedText = ResourceKey.For("setup.numbering.missing.verdict_explained_text");

    /// <summary>
    /// The line a refused check reads, or null when no words should show.
    /// </summary>
    public static ResourceKey? Refusal(NextNumberVerdict verdict) => verdict switch
    {
        NextNumberVerdict.NotAboveHighestUsed => NextUsed,
        NextNumberVerdict.BelowStartingNumber => NextBelowStart,
        NextNumberVerdict.OutOfRange => NextOutOfRange,
        NextNumberVerdict.Invalid => NextFailed,
        _ => null,
    };

    /// <summary>
    /// The words for one gap cause.
    ///
    /// A cause with no words here throws, because a gap with no
    /// stated reason is read as an accusation, which is the entire reason the numbering
    /// rules make the cause a rule and the product text.
    /// </summary>
    public static ResourceKey Cause(NumberingGapCause cause) => cause switch
    {
        NumberingGapCause.Unexplained => CauseUnexplained,
        NumberingGapCause.ArchivedDocumentHoldsIt => CauseArchived,
        NumberingGapCause.StillScanning => CauseNotSearched,
        NumberingGapCause.Reconfigured => CauseReconfigured,
        NumberingGapCause.Overridden => CauseOverridden,
        _ => throw new ArgumentOutOfRangeException(
            nameof(cause),
            cause,
            "A gap cause was added without words. CFG-NUM-007 requires every gap to say why, and a row " +
            "with no reason reads as an accusation."),
    };

}
