/*
 * Gathers the localisation keys for the stock-adjustment screens as static readonly ResourceKey
 * fields, each made once by ResourceKey.For from a dotted path under stock.adjustments. The fields
 * are grouped for the list, the editor, the value banner and refusals, the detail page and the
 * void dialog, and the second path segment mostly follows the same grouping. Nothing here holds
 * state beyond the keys, so any field can be read in any order; only the path string ties a field
 * to its text in the catalogue.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Typed localisation keys for the stock-adjustment screens.
/// </summary>
public static class AdjustmentsStringKeys
{
    // ---- the list ------------------------------------------------------

    public static readonly ResourceKey KeyEscape = ResourceKey.For("stock.adjustments.key.escape");

    /// <summary>
    /// Pairs with KeyEscape under the key branch of the path; changing either path string means
    /// changing its catalogue entry with it.
    /// </summary>
    public static readonly ResourceKey KeyEnter = ResourceKey.For("stock.adjustments.key.enter");

    /// <summary>
    /// Its path is one segment shorter than its neighbours and sits directly under
    /// stock.adjustments.
    /// </summary>
    public static readonly ResourceKey NewAdjustment = ResourceKey.For("stock.adjustments.new");

    /// <summary>
    /// ChipsName has its own chips branch, while the three single chip keys below sit under chip,
    /// so the two branches are separate in the catalogue.
    /// </summary>
    public static readonly ResourceKey ChipsName = ResourceKey.For("stock.adjustments.chips.name");

    public static readonly ResourceKey ChipAll = ResourceKey.For("stock.adjustments.chip.all");

    public static readonly ResourceKey ChipPosted = ResourceKey.For("stock.adjustments.chip.posted");

    public static readonly ResourceKey ChipVoided = ResourceKey.For("stock.adjustments.chip.voided");

    public static readonly ResourceKey FilterReason = ResourceKey.For("stock.adjustments.filter.reason");

    /// <summary>
    /// FilterReason and FilterReasonAll share the filter branch with FilterPeriod, and each of the
    /// three needs its own catalogue entry.
    /// </summary>
    public static readonly ResourceKey FilterReasonAll = ResourceKey.For("stock.adjustments.filter.reason_all");

    public static readonly ResourceKey FilterPeriod = ResourceKey.For("stock.adjustments.filter.period");

    /// <summary>
    /// The nine column keys share the column branch, one path per column name, from number through
    /// status.
    /// </summary>
    public static readonly ResourceKey ColumnNumber = ResourceKey.For("stock.adjustments.column.number");

    public static readonly ResourceKey ColumnDate = ResourceKey.For("stock.adjustments.column.date");

    public static readonly ResourceKey ColumnReason = ResourceKey.For("stock.adjustments.column.reason");

    public static readonly ResourceKey ColumnLocation = ResourceKey.For("stock.adjustments.column.location");

    public static readonly ResourceKey ColumnLines = ResourceKey.For("stock.adjustments.column.lines");

    public static readonly ResourceKey ColumnBy = ResourceKey.For("stock.adjustments.column.by");

    public static readonly ResourceKey ColumnValue = ResourceKey.For("stock.adjustments.column.value");

    public static readonly ResourceKey ColumnApprover = ResourceKey.For("stock.adjustments.column.approver");

    public static readonly ResourceKey ColumnStatus = ResourceKey.For("stock.adjustments.column.status");

    public static readonly ResourceKey StatusPosted = ResourceKey.For("stock.adjustments.status.posted");

    public static readonly ResourceKey StatusVoided = ResourceKey.For("stock.adjustments.status.voided");

    /// <summary>
    /// StatusPosted, StatusVoided and StatusVoid are three distinct paths; StatusVoid ends in void
    /// and StatusVoided in voided, so the two are not interchangeable.
    /// </summary>
    public static readonly ResourceKey StatusVoid = ResourceKey.For("stock.adjustments.status.void");

    /// <summary>
    /// FilteredEmpty lives under the list branch like ListDenied, while the three empty-state keys
    /// below sit under empty.
    /// </summary>
    public static readonly ResourceKey FilteredEmpty = ResourceKey.For("stock.adjustments.list.filtered_empty");

    public static readonly ResourceKey EmptyHeading = ResourceKey.For("stock.adjustments.empty.heading");

    public static readonly ResourceKey EmptyText = ResourceKey.For("stock.adjustments.empty.text");

    /// <summary>
    /// EmptyTextReadOnly is a separate path from EmptyText, so each needs its own catalogue entry.
    /// </summary>
    public static readonly ResourceKey EmptyTextReadOnly = ResourceKey.For("stock.adjustments.empty.text_read_only");

    public static readonly ResourceKey ListDenied = ResourceKey.For("stock.adjustments.list.denied");

    public static readonly ResourceKey TableName = ResourceKey.For("stock.adjustments.table.name");

    /// <summary>
    /// The two notice keys, posted and voided, share the notice branch.
    /// </summary>
    public static readonly ResourceKey PostedNotice = ResourceKey.For("stock.adjustments.notice.posted");

    public static readonly ResourceKey VoidedNotice = ResourceKey.For("stock.adjustments.notice.voided");

    // ---- the editor -----------------------------------------------------

    public static readonly ResourceKey EditorTitle = ResourceKey.For("stock.adjustments.editor.title");

    /// <summary>
    /// Back, Cancel and Post sit directly under stock.adjustments rather than under the editor
    /// branch that EditorTitle uses.
    /// </summary>
    public static readonly ResourceKey Back = ResourceKey.For("stock.adjustments.back");

    public static readonly ResourceKey Cancel = ResourceKey.For("stock.adjustments.cancel");

    public static readonly ResourceKey Post = ResourceKey.For("stock.adjustments.post");

    public static readonly ResourceKey DetailsHeading = ResourceKey.For("stock.adjustments.details.heading");

    public static readonly ResourceKey ReasonLabel = ResourceKey.For("stock.adjustments.reason.label");

    public static readonly ResourceKey ReasonPlaceholder = ResourceKey.For("stock.adjustments.reason.placeholder");

    /// <summary>
    /// There are four reason hint paths under reason: the general one and three with the decrease,
    /// increase and either suffixes.
    /// </summary>
    public static readonly ResourceKey ReasonHint = ResourceKey.For("stock.adjustments.reason.hint");

    public static readonly ResourceKey ReasonHintDecrease = ResourceKey.For("stock.adjustments.reason.hint_decrease");

    public static readonly ResourceKey ReasonHintIncrease = ResourceKey.For("stock.adjustments.reason.hint_increase");

    public static readonly ResourceKey ReasonHintEither = ResourceKey.For("stock.adjustments.reason.hint_either");

    public static readonly ResourceKey LocationLabel = ResourceKey.For("stock.adjustments.location.label");

    public static readonly ResourceKey NoteLabel = ResourceKey.For("stock.adjustments.note.label");

    public static readonly ResourceKey NoteHint = ResourceKey.For("stock.adjustments.note.hint");

    public static readonly ResourceKey LinesHeading = ResourceKey.For("stock.adjustments.lines.heading");

    /// <summary>
    /// The four picker keys share the picker branch: placeholder, name, no_results and clear.
    /// </summary>
    public static readonly ResourceKey PickerPlaceholder = ResourceKey.For("stock.adjustments.picker.placeholder");

    public static readonly ResourceKey PickerName = ResourceKey.For("stock.adjustments.picker.name");

    public static readonly ResourceKey PickerNoResults = ResourceKey.For("stock.adjustments.picker.no_results");

    public static readonly ResourceKey PickerClear = ResourceKey.For("stock.adjustments.picker.clear");

    /// <summary>
    /// LinesEmpty shares the lines branch with LinesHeading, while the per-line keys that follow
    /// use the singular line branch.
    /// </summary>
    public static readonly ResourceKey LinesEmpty = ResourceKey.For("stock.adjustments.lines.empty");

    public static readonly ResourceKey LineProduct = ResourceKey.For("stock.adjustments.line.product");

    public static readonly ResourceKey LineOnHand = ResourceKey.For("stock.adjustments.line.on_hand");

    public static readonly ResourceKey LineChange = ResourceKey.For("stock.adjustments.line.change");

    public static readonly ResourceKey LineAfter = ResourceKey.For("stock.adjustments.line.after");

    public static readonly ResourceKey LineCostEach = ResourceKey.For("stock.adjustments.line.cost_each");

    public static readonly ResourceKey LineValue = ResourceKey.For("stock.adjustments.line.value");

    /// <summary>
    /// LineChangeName and LineRemoveName are paths of their own beside LineChange and LineRemove.
    /// </summary>
    public static readonly ResourceKey LineChangeName = ResourceKey.For("stock.adjustments.line.change_name");

    public static readonly ResourceKey LinePackUnit = ResourceKey.For("stock.adjustments.line.pack_unit");

    public static readonly ResourceKey LinePackName = ResourceKey.For("stock.adjustments.line.pack_name");

    /// <summary>
    /// LinePackUnit, LinePackName and LinePackEquals are three pack paths under the line branch.
    /// </summary>
    public static readonly ResourceKey LinePackEquals = ResourceKey.For("stock.adjustments.line.pack_equals");

    public static readonly ResourceKey LineRemove = ResourceKey.For("stock.adjustments.line.remove");

    public static readonly ResourceKey LineRemoveName = ResourceKey.For("stock.adjustments.line.remove_name");

    public static readonly ResourceKey LineBatchLabel = ResourceKey.For("stock.adjustments.line.batch");

    public static readonly ResourceKey LineExpiryLabel = ResourceKey.For("stock.adjustments.line.expiry");

    /// <summary>
    /// LineEarliestFirst and the batch and expiry keys below share the line branch, so renaming
    /// that branch touches all of them.
    /// </summary>
    public static readonly ResourceKey LineEarliestFirst = ResourceKey.For("stock.adjustments.line.earliest_first");

    /// <summary>
    /// BatchChoice, BatchChoiceNoExpiry and ExpiryChoice have field names without the Line prefix,
    /// though their paths are under line.
    /// </summary>
    public static readonly ResourceKey BatchChoice = ResourceKey.For("stock.adjustments.line.batch_choice");

    public static readonly ResourceKey BatchChoiceNoExpiry = ResourceKey.For("stock.adjustments.line.batch_choice_no_expiry");

    public static readonly ResourceKey ExpiryChoice = ResourceKey.For("stock.adjustments.line.expiry_choice");

    public static readonly ResourceKey LineNoBatches = ResourceKey.For("stock.adjustments.line.no_batches");

    public static readonly ResourceKey LineUnitsLabel = ResourceKey.For("stock.adjustments.line.units");

    public static readonly ResourceKey LineUnitsNone = ResourceKey.For("stock.adjustments.line.units_none");

    public static readonly ResourceKey LineAddSerials = ResourceKey.For("stock.adjustments.line.add_serials");

    /// <summary>
    /// Has a near namesake, SerialIncreaseLine, under the refused branch; the field names are close
    /// but the paths differ.
    /// </summary>
    public static readonly ResourceKey LineSerialIncrease = ResourceKey.For("stock.adjustments.line.serial_increase");

    public static readonly ResourceKey LineNotStocked = ResourceKey.For("stock.adjustments.line.not_stocked");

    /// <summary>
    /// SummaryLines sits before the banner group, while SummaryValue, on the same summary branch,
    /// is declared after that group's heading.
    /// </summary>
    public static readonly ResourceKey SummaryLines = ResourceKey.For("stock.adjustments.summary.lines");

    // ---- value banner and refusals --------------------------------------

    public static readonly ResourceKey SummaryValue = ResourceKey.For("stock.adjustments.summary.value");

    /// <summary>
    /// Ten paths share the banner branch; BannerAboveLimit and BannerAboveLimitPlain are separate
    /// entries.
    /// </summary>
    public static readonly ResourceKey BannerAboveLimit = ResourceKey.For("stock.adjustments.banner.above_limit");

    public static readonly ResourceKey BannerAboveLimitPlain = ResourceKey.For("stock.adjustments.banner.above_limit_plain");

    public static readonly ResourceKey BannerLoss = ResourceKey.For("stock.adjustments.banner.loss");

    public static readonly ResourceKey BannerNeedsSecond = ResourceKey.For("stock.adjustments.banner.needs_second");

    public static readonly ResourceKey BannerCancelled = ResourceKey.For("stock.adjustments.banner.cancelled");

    public static readonly ResourceKey BannerRefusedTail = ResourceKey.For("stock.adjustments.banner.refused_tail");

    public static readonly ResourceKey BannerAsk = ResourceKey.For("stock.adjustments.banner.ask");

    public static readonly ResourceKey BannerApproverNotEntitled = ResourceKey.For("stock.adjustments.banner.approver_not_entitled");

    public static readonly ResourceKey BannerUnavailable = ResourceKey.For("stock.adjustments.banner.unavailable");

    public static readonly ResourceKey BannerRequesterLacks = ResourceKey.For("stock.adjustments.banner.requester_lacks");

    /// <summary>
    /// Seven keys under the refused branch start here, ending with NotCoordinator, before the
    /// verdict keys.
    /// </summary>
    public static readonly ResourceKey NeedReason = ResourceKey.For("stock.adjustments.refused.need_reason");

    public static readonly ResourceKey NeedLines = ResourceKey.For("stock.adjustments.refused.need_lines");

    public static readonly ResourceKey Unreadable = ResourceKey.For("stock.adjustments.refused.unreadable");

    public static readonly ResourceKey SerialIncreaseLine = ResourceKey.For("stock.adjustments.refused.serial_increase");

    public static readonly ResourceKey NoUnitsChosen = ResourceKey.For("stock.adjustments.refused.no_units");

    public static readonly ResourceKey Denied = ResourceKey.For("stock.adjustments.refused.denied");

    public static readonly ResourceKey NotCoordinator = ResourceKey.For("stock.adjustments.refused.not_coordinator");

    /// <summary>
    /// The verdict keys share the verdict branch, with VerdictOther last among them.
    /// </summary>
    public static readonly ResourceKey VerdictReason = ResourceKey.For("stock.adjustments.verdict.reason");

    public static readonly ResourceKey VerdictNoSeries = ResourceKey.For("stock.adjustments.verdict.no_series");

    public static readonly ResourceKey VerdictUnknownProduct = ResourceKey.For("stock.adjustments.verdict.unknown_product");

    public static readonly ResourceKey VerdictNothingToMove = ResourceKey.For("stock.adjustments.verdict.nothing_to_move");

    public static readonly ResourceKey VerdictBatchRequired = ResourceKey.For("stock.adjustments.verdict.batch_required");

    public static readonly ResourceKey VerdictUnknownBatch = ResourceKey.For("stock.adjustments.verdict.unknown_batch");

    public static readonly ResourceKey VerdictBatchShort = ResourceKey.For("stock.adjustments.verdict.batch_short");

    public static readonly ResourceKey VerdictStockShort = ResourceKey.For("stock.adjustments.verdict.stock_short");

    /// <summary>
    /// Declared among the verdict keys, but its path is under the void branch that the dialog keys
    /// use.
    /// </summary>
    public static readonly ResourceKey VoidStockShort = ResourceKey.For("stock.adjustments.void.stock_short");

    public static readonly ResourceKey VerdictSerialRequired = ResourceKey.For("stock.adjustments.verdict.serial_required");

    public static readonly ResourceKey VerdictSerialNotHere = ResourceKey.For("stock.adjustments.verdict.serial_not_here");

    public static readonly ResourceKey VerdictSecondPerson = ResourceKey.For("stock.adjustments.verdict.second_person");

    public static readonly ResourceKey VerdictOther = ResourceKey.For("stock.adjustments.verdict.other");

    /// <summary>
    /// Void sits directly under stock.adjustments, and its path is also the start of every void
    /// dialog path.
    /// </summary>
    public static readonly ResourceKey Void = ResourceKey.For("stock.adjustments.void");

    // ---- detail page ----------------------------------------------------

    public static readonly ResourceKey FactReason = ResourceKey.For("stock.adjustments.fact.reason");

    /// <summary>
    /// The fact keys share the fact branch; FactApprovalNotNeeded is a path of its own beside
    /// FactApprover.
    /// </summary>
    public static readonly ResourceKey FactNote = ResourceKey.For("stock.adjustments.fact.note");

    public static readonly ResourceKey FactPosted = ResourceKey.For("stock.adjustments.fact.posted");

    public static readonly ResourceKey FactBy = ResourceKey.For("stock.adjustments.fact.by");

    public static readonly ResourceKey FactApprover = ResourceKey.For("stock.adjustments.fact.approver");

    public static readonly ResourceKey FactApprovalNotNeeded = ResourceKey.For("stock.adjustments.fact.approval_not_needed");

    public static readonly ResourceKey FactLocation = ResourceKey.For("stock.adjustments.fact.location");

    public static readonly ResourceKey FactValue = ResourceKey.For("stock.adjustments.fact.value");

    /// <summary>
    /// The detail keys share the detail branch, and DetailBatchExpiry is a path of its own beside
    /// DetailBatch and DetailExpiry.
    /// </summary>
    public static readonly ResourceKey DetailLinesHeading = ResourceKey.For("stock.adjustments.detail.lines_heading");

    public static readonly ResourceKey DetailBatch = ResourceKey.For("stock.adjustments.detail.batch");

    public static readonly ResourceKey DetailExpiry = ResourceKey.For("stock.adjustments.detail.expiry");

    public static readonly ResourceKey DetailBatchExpiry = ResourceKey.For("stock.adjustments.detail.batch_expiry");

    public static readonly ResourceKey DetailSerial = ResourceKey.For("stock.adjustments.detail.serial");

    public static readonly ResourceKey DetailFeed = ResourceKey.For("stock.adjustments.detail.feed");

    /// <summary>
    /// DetailReverses and DetailReversedBy are two separate paths under detail.
    /// </summary>
    public static readonly ResourceKey DetailReverses = ResourceKey.For("stock.adjustments.detail.reverses");

    public static readonly ResourceKey DetailReversedBy = ResourceKey.For("stock.adjustments.detail.reversed_by");

    public static readonly ResourceKey DetailNotFound = ResourceKey.For("stock.adjustments.detail.not_found");

    // ---- void dialog ----------------------------------------------------

    public static readonly ResourceKey VoidTitle = ResourceKey.For("stock.adjustments.void.title");

    /// <summary>
    /// The dialog keys all use the void branch, the same branch VoidStockShort uses among the
    /// verdicts.
    /// </summary>
    public static readonly ResourceKey VoidIntro = ResourceKey.For("stock.adjustments.void.intro");

    public static readonly ResourceKey VoidReasonLabel = ResourceKey.For("stock.adjustments.void.reason");

    public static readonly ResourceKey VoidNoteLabel = ResourceKey.For("stock.adjustments.void.note");

    public static readonly ResourceKey VoidNoteHint = ResourceKey.For("stock.adjustments.void.note_hint");

    /// <summary>
    /// VoidNoteRequired is a path of its own beside VoidNoteLabel and VoidNoteHint.
    /// </summary>
    public static readonly ResourceKey VoidNoteRequired = ResourceKey.For("stock.adjustments.void.note_required");

    public static readonly ResourceKey VoidContinue = ResourceKey.For("stock.adjustments.void.continue");

    /// <summary>
    /// VoidConfirmTitle, VoidConfirmQuestion and VoidConfirmConsequence share the confirm_ stem in
    /// their last segment, beside the plain VoidConfirm.
    /// </summary>
    public static readonly ResourceKey VoidConfirmTitle = ResourceKey.For("stock.adjustments.void.confirm_title");

    public static readonly ResourceKey VoidConfirmQuestion = ResourceKey.For("stock.adjustments.void.confirm_question");

    public static readonly ResourceKey VoidConfirmConsequence = ResourceKey.For("stock.adjustments.void.confirm_consequence");

    public static readonly ResourceKey VoidConfirm = ResourceKey.For("stock.adjustments.void.confirm");

    public static readonly ResourceKey VoidKeep = ResourceKey.For("stock.adjustments.void.keep");

    /// <summary>
    /// The keys from here through VoidOther share the void branch with the dialog texts above.
    /// </summary>
    public static readonly ResourceKey VoidAboveLimit = ResourceKey.For("stock.adjustments.void.above_limit");

    public static readonly ResourceKey VoidUnknown = ResourceKey.For("stock.adjustments.void.unknown");

    public static readonly ResourceKey VoidAlreadyVoided = ResourceKey.For("stock.adjustments.void.already_voided");

    public static readonly ResourceKey VoidIsAVoid = ResourceKey.For("stock.adjustments.void.is_a_void");

    public static readonly ResourceKey VoidNoLines = ResourceKey.For("stock.adjustments.void.no_lines");

    public static readonly ResourceKey VoidBadReason = ResourceKey.For("stock.adjustments.void.bad_reason");

    public static readonly ResourceKey VoidStockMoved = ResourceKey.For("stock.adjustments.void.stock_moved");

    public static readonly ResourceKey VoidUnitMoved = ResourceKey.For("stock.adjustments.void.unit_moved");

    public static readonly ResourceKey VoidOther = ResourceKey.For("stock.adjustments.void.other");

    /// <summary>
    /// The only key under the prompt branch.
    /// </summary>
    public static readonly ResourceKey PromptManyProducts = ResourceKey.For("stock.adjustments.prompt.many_products");
}
