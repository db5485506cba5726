/*
 * Declares the localisation keys for the page that moves money between two accounts. Each public
 * static field pairs a code name with a dotted key string passed to ResourceKey.For, and the
 * string's middle segment (page, tile, column, panel, live, refused, detail, fact, changed, entry,
 * void, and so on) groups the keys by the part of the page that uses them. RefusalFor turns a
 * TransferVerdict into the key of the sentence shown when a transfer is turned down: null for
 * Applied, and an exception for any verdict it does not list. Labels exposes a subset of the keys
 * under short wire names, so they can be looked up by string.
 */
using TalroVia.Application.Finance;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every word the move-money-between-two-boxes page speaks.
/// </summary>
public static class MoneyTransferStringKeys
{
    /// <summary>
    /// The field name and the key string are kept in step by hand. Renaming the field leaves the
    /// key alone, and changing the string points the field at a different entry in the resource
    /// files.
    /// </summary>
    public static readonly ResourceKey Intro = ResourceKey.For("money.transfers.page.intro");

    public static readonly ResourceKey NewButton = ResourceKey.For("money.transfers.page.new");

    /// <summary>
    /// Tiles come in Label and Line pairs with separate keys, so the heading and the sentence under
    /// it are translated on their own.
    /// </summary>
    public static readonly ResourceKey TileMovedLabel = ResourceKey.For("money.transfers.tile.moved.label");

    public static readonly ResourceKey TileMovedLine = ResourceKey.For("money.transfers.tile.moved.line");

    public static readonly ResourceKey TileFeesLabel = ResourceKey.For("money.transfers.tile.fees.label");

    public static readonly ResourceKey TileFeesLine = ResourceKey.For("money.transfers.tile.fees.line");

    public static readonly ResourceKey TableCaption = ResourceKey.For("money.transfers.table.caption");

    public static readonly ResourceKey ColumnNumber = ResourceKey.For("money.transfers.column.number");

    public static readonly ResourceKey ColumnRoute = ResourceKey.For("money.transfers.column.route");

    public static readonly ResourceKey ColumnNote = ResourceKey.For("money.transfers.column.note");

    public static readonly ResourceKey ColumnBy = ResourceKey.For("money.transfers.column.by");

    public static readonly ResourceKey ColumnFee = ResourceKey.For("money.transfers.column.fee");

    public static readonly ResourceKey ColumnAmount = ResourceKey.For("money.transfers.column.amount");

    /// <summary>
    /// Voided and Reversal are two different pills with two different strings; one does not stand
    /// in for the other.
    /// </summary>
    public static readonly ResourceKey PillVoided = ResourceKey.For("money.transfers.pill.voided");

    public static readonly ResourceKey PillReversal = ResourceKey.For("money.transfers.pill.reversal");

    /// <summary>
    /// This is shown in the fee column when a row has no fee, which is different from the column
    /// heading ColumnFee.
    /// </summary>
    public static readonly ResourceKey FeeNone = ResourceKey.For("money.transfers.fee.none");

    public static readonly ResourceKey Empty = ResourceKey.For("money.transfers.empty");

    public static readonly ResourceKey ListNote = ResourceKey.For("money.transfers.list.note");

    /// <summary>
    /// Truncated and ListNote are separate keys, so a list that was cut short can say so on top of
    /// the ordinary note.
    /// </summary>
    public static readonly ResourceKey Truncated = ResourceKey.For("money.transfers.list.truncated");

    /// <summary>
    /// Refused and Failed are page-level keys under "page.", and they are separate from the
    /// per-reason keys under "refused." further down.
    /// </summary>
    public static readonly ResourceKey Refused = ResourceKey.For("money.transfers.page.refused");

    public static readonly ResourceKey Failed = ResourceKey.For("money.transfers.page.failed");

    public static readonly ResourceKey PanelTitle = ResourceKey.For("money.transfers.panel.title");

    public static readonly ResourceKey PanelFrom = ResourceKey.For("money.transfers.panel.from");

    public static readonly ResourceKey PanelTo = ResourceKey.For("money.transfers.panel.to");

    public static readonly ResourceKey PanelSwap = ResourceKey.For("money.transfers.panel.swap");

    public static readonly ResourceKey PanelAmount = ResourceKey.For("money.transfers.panel.amount");

    public static readonly ResourceKey PanelFee = ResourceKey.For("money.transfers.panel.fee");

    public static readonly ResourceKey PanelNote = ResourceKey.For("money.transfers.panel.note");

    public static readonly ResourceKey PanelNotePlaceholder = ResourceKey.For("money.transfers.panel.note_placeholder");

    public static readonly ResourceKey PanelLeaves = ResourceKey.For("money.transfers.panel.leaves");

    public static readonly ResourceKey PanelArrives = ResourceKey.For("money.transfers.panel.arrives");

    public static readonly ResourceKey PanelCancel = ResourceKey.For("money.transfers.panel.cancel");

    public static readonly ResourceKey PanelSubmit = ResourceKey.For("money.transfers.panel.submit");

    /// <summary>
    /// PanelSubmit and PanelSubmitAmount are two keys for the same button, one of them carrying an
    /// amount, so each needs its own translation.
    /// </summary>
    public static readonly ResourceKey PanelSubmitAmount = ResourceKey.For("money.transfers.panel.submit_amount");

    /// <summary>
    /// There are three forms of the summary sentence, one plain, one with a fee and one under
    /// "card", each a separate key, so a translation change in one does not carry over to the
    /// others.
    /// </summary>
    public static readonly ResourceKey SentencePlain = ResourceKey.For("money.transfers.sentence.plain");

    public static readonly ResourceKey SentenceFee = ResourceKey.For("money.transfers.sentence.fee");

    public static readonly ResourceKey SentenceCard = ResourceKey.For("money.transfers.sentence.card");

    /// <summary>
    /// The "live." keys are a different set from the "refused." keys below. LiveSame and
    /// RefusedSameAccount, for example, are different strings, so wording changed in one place is
    /// not reflected in the other.
    /// </summary>
    public static readonly ResourceKey LiveInsufficient = ResourceKey.For("money.transfers.live.insufficient");

    public static readonly ResourceKey LiveInsufficientFee = ResourceKey.For("money.transfers.live.insufficient_fee");

    public static readonly ResourceKey LiveSame = ResourceKey.For("money.transfers.live.same");

    public static readonly ResourceKey LiveFeeTooBig = ResourceKey.For("money.transfers.live.fee_too_big");

    /// <summary>
    /// BelowZero, BelowZeroAsk and BelowZeroAllow share the "live.below_zero" stem but are three
    /// separate entries.
    /// </summary>
    public static readonly ResourceKey BelowZero = ResourceKey.For("money.transfers.live.below_zero");

    public static readonly ResourceKey BelowZeroAsk = ResourceKey.For("money.transfers.live.below_zero_ask");

    public static readonly ResourceKey BelowZeroAllow = ResourceKey.For("money.transfers.live.below_zero_allow");

    /// <summary>
    /// Notices are keyed apart from refusals, so a moved or voided notice never reuses refusal
    /// wording.
    /// </summary>
    public static readonly ResourceKey NoticeMoved = ResourceKey.For("money.transfers.notice.moved");

    public static readonly ResourceKey NoticeVoided = ResourceKey.For("money.transfers.notice.voided");

    /// <summary>
    /// These keys are the ones RefusalFor returns for the verdicts it lists. A new verdict needs a
    /// field here as well as a case in RefusalFor.
    /// </summary>
    public static readonly ResourceKey RefusedSameAccount = ResourceKey.For("money.transfers.refused.same_account");

    public static readonly ResourceKey RefusedAmountRequired = ResourceKey.For("money.transfers.refused.amount_required");

    public static readonly ResourceKey RefusedFeeBelowZero = ResourceKey.For("money.transfers.refused.fee_below_zero");

    public static readonly ResourceKey RefusedFeeTooLarge = ResourceKey.For("money.transfers.refused.fee_too_large");

    public static readonly ResourceKey RefusedUnknownAccount = ResourceKey.For("money.transfers.refused.unknown_account");

    public static readonly ResourceKey RefusedAccountArchived = ResourceKey.For("money.transfers.refused.account_archived");

    public static readonly ResourceKey RefusedInsufficient = ResourceKey.For("money.transfers.refused.insufficient");

    public static readonly ResourceKey RefusedNoSeries = ResourceKey.For("money.transfers.refused.no_series");

    public static readonly ResourceKey RefusedUnknownTransfer = ResourceKey.For("money.transfers.refused.unknown_transfer");

    public static readonly ResourceKey RefusedReasonRequired = ResourceKey.For("money.transfers.refused.reason_required");

    public static readonly ResourceKey RefusedAlreadyVoided = ResourceKey.For("money.transfers.refused.already_voided");

    public static readonly ResourceKey RefusedDestinationSpent = ResourceKey.For("money.transfers.refused.destination_spent");

    public static readonly ResourceKey RefusedIsAVoid = ResourceKey.For("money.transfers.refused.is_a_void");

    public static readonly ResourceKey RefusedKeyRequired = ResourceKey.For("money.transfers.refused.key_required");

    /// <summary>
    /// RefusalFor returns none of RefusedNotPermitted, RefusedNotCoordinator or RefusedFailed,
    /// because no case in its switch yields them. They are reached only by referring to the field
    /// directly.
    /// </summary>
    public static readonly ResourceKey RefusedNotPermitted = ResourceKey.For("money.transfers.refused.not_permitted");

    public static readonly ResourceKey RefusedNotCoordinator = ResourceKey.For("money.transfers.refused.not_coordinator");

    /// <summary>
    /// RefusedFailed ("refused.failed") and Failed ("page.failed") are different keys that look
    /// alike.
    /// </summary>
    public static readonly ResourceKey RefusedFailed = ResourceKey.For("money.transfers.refused.failed");

    /// <summary>Which sentence a refused transfer shows.</summary>
    /// <remarks>
    /// Not a switch expression, and for the reason SecurityStringKeys and
    /// FinanceStringKeys both give: an unhandled SWITCH ARM is CS8524 and
    /// the build fails, but an UNMAPPED KEY is caught by no compiler and
    /// renders a shopkeeper one sentence in place of another — telling them
    /// the wrong thing to change.
    /// </remarks>
    public static ResourceKey? RefusalFor(TransferVerdict verdict)
    {
        // The switch works on the enum value itself, so the default arm catches every named
        // TransferVerdict member without a case, and any integer cast to the enum as well. For
        // example, (TransferVerdict)999 lands in default and throws.
        switch (verdict)
        {
            // Applied is the only verdict that maps to null. Callers treat null as "nothing to
            // show", so any key returned for it would put a refusal sentence on a transfer that
            // went through.
            case TransferVerdict.Applied:             return null;
            // Each case returns one of the static fields above, so a verdict always yields the
            // same key instance for the life of the process.
            case TransferVerdict.SameAccount:          return RefusedSameAccount;
            case TransferVerdict.AmountRequired:       return RefusedAmountRequired;
            case TransferVerdict.FeeBelowZero:         return RefusedFeeBelowZero;
            case TransferVerdict.FeeTooLarge:          return RefusedFeeTooLarge;
            case TransferVerdict.UnknownAccount:       return RefusedUnknownAccount;
            case TransferVerdict.AccountArchived:      return RefusedAccountArchived;
            // The verdict and the key are named differently here. A search for
            // "InsufficientBalance" will not find the key, and a search for
            // "RefusedInsufficient" will not find the verdict.
            case TransferVerdict.InsufficientBalance:return RefusedInsufficient;
            // NoNumberingSeries maps to RefusedNoSeries. As with the insufficient-balance case,
            // the two names do not match word for word.
            case TransferVerdict.NoNumberingSeries:   return RefusedNoSeries;
            case TransferVerdict.UnknownTransfer:      return RefusedUnknownTransfer;
            case TransferVerdict.ReasonRequired:       return RefusedReasonRequired;
            case TransferVerdict.AlreadyVoided:        return RefusedAlreadyVoided;
            // DestinationSpent and the two cases after it are the last verdicts that map to a key.
            // Anything not listed up to here falls through to the exception.
            case TransferVerdict.DestinationSpent: return RefusedDestinationSpent;
            case TransferVerdict.IsAVoid:              return RefusedIsAVoid;
            case TransferVerdict.KeyRequired:  return RefusedKeyRequired;
            // The exception carries the verdict as its actual value, so the message shows which
            // member is missing a case. Adding a member to TransferVerdict without a case here
            // makes RefusalFor throw for that member at run time.
            default:
                throw new System.ArgumentOutOfRangeException(
                    nameof(verdict), verdict,
                    "Every transfer verdict needs a sentence. A fallback would " +
                    "render one refusal as another, and a shopkeeper told the " +
                    "wrong reason fixes the wrong box.");
        }
    }

    /// <summary>
    /// The "detail." and "fact." keys serve the page for a single transfer, not the list.
    /// </summary>
    public static readonly ResourceKey DetailBack = ResourceKey.For("money.transfers.detail.back");

    /// <summary>
    /// Posted, Voided and Void are three separate status keys, and FooterPosted, FooterVoided and
    /// FooterVoid repeat the same three-way split. Voided and Void are different strings and must
    /// not be merged.
    /// </summary>
    public static readonly ResourceKey DetailStatusPosted = ResourceKey.For("money.transfers.detail.status.posted");

    public static readonly ResourceKey DetailStatusVoided = ResourceKey.For("money.transfers.detail.status.voided");

    public static readonly ResourceKey DetailStatusVoid = ResourceKey.For("money.transfers.detail.status.void");

    public static readonly ResourceKey DetailAside = ResourceKey.For("money.transfers.detail.aside");

    public static readonly ResourceKey DetailDetails = ResourceKey.For("money.transfers.detail.details");

    /// <summary>
    /// Each fact is a row label on the detail page. FactFee and FactFeeValue separate the label
    /// from the text of its value.
    /// </summary>
    public static readonly ResourceKey FactFrom = ResourceKey.For("money.transfers.fact.from");

    public static readonly ResourceKey FactTo = ResourceKey.For("money.transfers.fact.to");

    public static readonly ResourceKey FactAmount = ResourceKey.For("money.transfers.fact.amount");

    public static readonly ResourceKey FactFee = ResourceKey.For("money.transfers.fact.fee");

    public static readonly ResourceKey FactFeeValue = ResourceKey.For("money.transfers.fact.fee_value");

    public static readonly ResourceKey FactNote = ResourceKey.For("money.transfers.fact.note");

    public static readonly ResourceKey FactWhen = ResourceKey.For("money.transfers.fact.when");

    public static readonly ResourceKey FactBy = ResourceKey.For("money.transfers.fact.by");

    /// <summary>
    /// FactVoids and FactVoidedBy point in opposite directions between two transfers, so each needs
    /// its own wording.
    /// </summary>
    public static readonly ResourceKey FactVoids = ResourceKey.For("money.transfers.fact.voids");

    public static readonly ResourceKey FactVoidedBy = ResourceKey.For("money.transfers.fact.voided_by");

    public static readonly ResourceKey FactReason = ResourceKey.For("money.transfers.fact.reason");

    /// <summary>
    /// ChangedHeading and ChangedCount belong to the table of changed balances. ChangedUnavailable
    /// below is its separate fallback text.
    /// </summary>
    public static readonly ResourceKey ChangedHeading = ResourceKey.For("money.transfers.changed.heading");

    public static readonly ResourceKey ChangedCount = ResourceKey.For("money.transfers.changed.count");

    public static readonly ResourceKey ColumnAccount = ResourceKey.For("money.transfers.column.account");

    public static readonly ResourceKey ColumnBefore = ResourceKey.For("money.transfers.column.before");

    public static readonly ResourceKey ColumnChange = ResourceKey.For("money.transfers.column.change");

    public static readonly ResourceKey ColumnAfter = ResourceKey.For("money.transfers.column.after");

    /// <summary>
    /// EntryOut and EntryIn name the direction of a line, while ChangeUp and ChangeDown describe
    /// the change in balance. These are separate pairs with separate strings.
    /// </summary>
    public static readonly ResourceKey EntryOut = ResourceKey.For("money.transfers.entry.out");

    public static readonly ResourceKey EntryIn = ResourceKey.For("money.transfers.entry.in");

    public static readonly ResourceKey ChangeUp = ResourceKey.For("money.transfers.entry.change_up");

    public static readonly ResourceKey ChangeDown = ResourceKey.For("money.transfers.entry.change_down");

    /// <summary>
    /// EntryFee and EntryFeeBack are separate keys, so a fee line and a line that returns the fee
    /// read differently.
    /// </summary>
    public static readonly ResourceKey EntryFee = ResourceKey.For("money.transfers.entry.fee");

    public static readonly ResourceKey EntryFeeBack = ResourceKey.For("money.transfers.entry.fee_back");

    public static readonly ResourceKey ChangedUnavailable = ResourceKey.For("money.transfers.changed.unavailable");

    /// <summary>
    /// ProfitNote appears in Labels under the wire name "profit_note_plain", not "profit_note".
    /// ProfitNoteFee has no wire name there.
    /// </summary>
    public static readonly ResourceKey ProfitNote = ResourceKey.For("money.transfers.note.profit");

    public static readonly ResourceKey ProfitNoteFee = ResourceKey.For("money.transfers.note.profit_fee");

    public static readonly ResourceKey FooterPosted = ResourceKey.For("money.transfers.footer.posted");

    public static readonly ResourceKey FooterVoided = ResourceKey.For("money.transfers.footer.voided");

    public static readonly ResourceKey FooterVoid = ResourceKey.For("money.transfers.footer.void");

    /// <summary>
    /// DetailVoidButton appears in Labels under "detail_void", and its key string ends in
    /// "void_button". All three names differ.
    /// </summary>
    public static readonly ResourceKey DetailVoidButton = ResourceKey.For("money.transfers.detail.void_button");

    public static readonly ResourceKey VoidTitle = ResourceKey.For("money.transfers.void.title");

    public static readonly ResourceKey VoidQuestion = ResourceKey.For("money.transfers.void.question");

    /// <summary>
    /// VoidQuestion and VoidQuestionFee are two forms of the confirmation question, one of them for
    /// a transfer that carried a fee.
    /// </summary>
    public static readonly ResourceKey VoidQuestionFee = ResourceKey.For("money.transfers.void.question_fee");

    public static readonly ResourceKey VoidConsequence = ResourceKey.For("money.transfers.void.consequence");

    public static readonly ResourceKey VoidReasonLabel = ResourceKey.For("money.transfers.void.reason_label");

    public static readonly ResourceKey VoidKeep = ResourceKey.For("money.transfers.void.keep");

    public static readonly ResourceKey VoidKeepLine = ResourceKey.For("money.transfers.void.keep_line");

    /// <summary>
    /// The preset void reasons are three separate keys under "void.reason.", apart from
    /// VoidReasonLabel, which is the field's label and is also listed in Labels.
    /// </summary>
    public static readonly ResourceKey VoidReasonWrongAmount = ResourceKey.For("money.transfers.void.reason.wrong_amount");

    public static readonly ResourceKey VoidReasonWrongAccount = ResourceKey.For("money.transfers.void.reason.wrong_account");

    public static readonly ResourceKey VoidReasonEnteredTwice = ResourceKey.For("money.transfers.void.reason.entered_twice");

    /// <summary>
    /// The page's labels, by the wire name the side window reports against.
    /// </summary>
    /// <remarks>
    /// The account fields do NOT come through here.
    /// </remarks>
    public static System.Collections.Generic.IReadOnlyDictionary<string, ResourceKey> Labels { get; } =
        new System.Collections.Generic.Dictionary<string, ResourceKey>(System.StringComparer.Ordinal)
        {
            ["intro"] = Intro,
            ["new_button"] = NewButton,
            ["tile_moved_label"] = TileMovedLabel,
            ["tile_fees_label"] = TileFeesLabel,
            ["column_number"] = ColumnNumber,
            ["column_route"] = ColumnRoute,
            ["column_note"] = ColumnNote,
            ["column_by"] = ColumnBy,
            ["column_fee"] = ColumnFee,
            ["column_amount"] = ColumnAmount,
            ["empty"] = Empty,
            ["list_note"] = ListNote,
            ["panel_title"] = PanelTitle,
            ["panel_from"] = PanelFrom,
            ["panel_to"] = PanelTo,
            ["panel_swap"] = PanelSwap,
            ["panel_amount"] = PanelAmount,
            ["panel_fee"] = PanelFee,
            ["panel_note"] = PanelNote,
            ["required"] = CommonStringKeys.Required,
            ["void_reason_label"] = VoidReasonLabel,
            ["panel_note_placeholder"] = PanelNotePlaceholder,
            ["panel_leaves"] = PanelLeaves,
            ["panel_arrives"] = PanelArrives,
            ["panel_cancel"] = PanelCancel,
            ["detail_back"] = DetailBack,
            ["detail_details"] = DetailDetails,
            ["changed_heading"] = ChangedHeading,
            ["column_account"] = ColumnAccount,
            ["column_before"] = ColumnBefore,
            ["column_change"] = ColumnChange,
            ["column_after"] = ColumnAfter,
            ["profit_note_plain"] = ProfitNote,
            ["detail_void"] = DetailVoidButton,
        };

    // Keys the screens ask for that this class had not declared.
    public static readonly ResourceKey BusyCommit = ResourceKey.For("money.transfers.busy.commit");
    /// <summary>
    /// Labels is built from static initializers in textual order. Any field declared below it,
    /// including these, still holds its default value while the dictionary is filled, so a field
    /// from this block cannot be added to Labels as it stands. Lookups into Labels use
    /// StringComparer.Ordinal, so "Intro" does not match "intro". Its entries are written with the
    /// indexer, so a repeated wire name silently overwrites the earlier entry instead of throwing.
    /// </summary>
    public static readonly ResourceKey RefusalFeeNotMoney = ResourceKey.For("money.transfers.refusal.fee_not_money");
    /// <summary>
    /// The "refusal." keys are a different prefix from the "refused." keys above.
    /// RefusalInsufficient and RefusedInsufficient are two different entries, and RefusalFor
    /// returns only the "refused." one.
    /// </summary>
    public static readonly ResourceKey RefusalFeeReachesAmount = ResourceKey.For("money.transfers.refusal.fee_reaches_amount");
    public static readonly ResourceKey RefusalInsufficient = ResourceKey.For("money.transfers.refusal.insufficient");
    public static readonly ResourceKey RefusalNothingToMove = ResourceKey.For("money.transfers.refusal.nothing_to_move");
    /// <summary>
    /// RefusedNotVoid shares the "refused." prefix, but RefusalFor has no case that returns it.
    /// </summary>
    public static readonly ResourceKey RefusedNotVoid = ResourceKey.For("money.transfers.refused.not_void");
}
