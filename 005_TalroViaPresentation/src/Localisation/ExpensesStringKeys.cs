using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The English strings the Expenses screens show — the list's controls
/// and tiles, its four empty reads and two notices, and the form's labels,
/// placeholders, the over-the-limit invitation and its refusal sentences.
///
/// The "single source of truth": the had=→from shape, the empty-list sentence and
/// the leaves-the-till wording are fixed here, not improvised in a view. Keys in
/// <c>money.expenses.*</c> and <c>common.*</c>, each registered in the English
/// pack the app boots with.
///
/// Carries its own <c>Labels</c> map of the form's field keys for the acceptance
/// test to resolve its labels by — the <c>OmnibarStringKeys</c> precedent, applied
/// to the one screen whose labels are asserted by key rather than by rendered text,
/// so a changed wording trips the test where it is declared. A new control adds an
/// entry here, on the string-keys rule.
///
/// <b>Attributing:</b> the interface is Expenses', so the menu row, the
/// roster row, the screen and the form are Expenses; the <c>Feature.Expenses</c>
/// on the class routes the region straight. Per-feature in spirit, shared
/// in key space.
/// </summary>
[EditionFeature(Feature.Expenses)]
public static class ExpensesStringKeys
{
    // ---- The find bar — one box in front of three facts ------------------------

    public static readonly ResourceKey FindPlaceholder = ResourceKey.For("money.expenses.find.placeholder");
    /// <summary>
    /// The find bar's keys share money.expenses.find.*. Expenses keys use underscores within a
    /// part, such as label_month, and must be copied exactly.
    /// </summary>
    public static readonly ResourceKey FindName = ResourceKey.For("money.expenses.find.name");
    public static readonly ResourceKey FindClear = ResourceKey.For("money.expenses.find.clear");
    /// <summary>
    /// The New and Filters buttons, with the filter range fields and clear action below, are all
    /// listed in Labels for the acceptance test.
    /// </summary>
    public static readonly ResourceKey NewButton = ResourceKey.For("money.expenses.new.button");
    public static readonly ResourceKey FiltersButton = ResourceKey.For("money.expenses.filters.button");
    public static readonly ResourceKey FilterFrom = ResourceKey.For("money.expenses.filters.from");
    public static readonly ResourceKey FilterTo = ResourceKey.For("money.expenses.filters.to");
    public static readonly ResourceKey FilterClear = ResourceKey.For("money.expenses.filters.clear");
    public static readonly ResourceKey CalendarLabel = ResourceKey.For("money.expenses.calendar.label");

    /// <summary>The drawer's own label for a two-sided range — "1 → 15 June 2025".</summary>
    public static readonly ResourceKey RangeFormat = ResourceKey.For("money.expenses.range.format");

    // ---- The tiles — signpost, figure, line in small print ----------------------

    /// <summary>The named month the month's total is of — "Spent in June".</summary>
    public static readonly ResourceKey TileSpentLabelMonth = ResourceKey.For("money.expenses.tile.spent.label_month");

    /// <summary>Either side read back — "Spent 1 → 15 June".</summary>
    public static readonly ResourceKey TileSpentLabelRange = ResourceKey.For("money.expenses.tile.spent.label_range");

    /// <summary>The figure range's deliberate fall back to what day it is.</summary>
    public static readonly ResourceKey TileSpentLine = ResourceKey.For("money.expenses.tile.spent.line");

    /// <summary>
    /// The biggest-spend tile has a label, a "none" wording for a period with no spend, and a
    /// small-print line.
    /// </summary>
    public static readonly ResourceKey TileBiggestLabel = ResourceKey.For("money.expenses.tile.biggest.label");

    /// <summary>No spend in the period — what a month with no spend yet reads as.</summary>
    public static readonly ResourceKey TileBiggestNone = ResourceKey.For("money.expenses.tile.biggest.none");

    /// <summary>
    /// This is the small-print line under the biggest tile, matching TileSpentLine and
    /// TileCountLine for the other tiles.
    /// </summary>
    public static readonly ResourceKey TileBiggestLine = ResourceKey.For("money.expenses.tile.biggest.line");

    /// <summary>"Nothing yet" — the figure a month with no spend shows in both period tiles.</summary>
    public static readonly ResourceKey TileNoneFigure = ResourceKey.For("money.expenses.tile.none.figure");

    /// <summary>
    /// The count tile's label. The next two keys are its empty-voided wording and its line.
    /// </summary>
    public static readonly ResourceKey TileCountLabel = ResourceKey.For("money.expenses.tile.count.label");

    /// <summary>A period of nothing but posted bills — the proportion has no part to speak of.</summary>
    public static readonly ResourceKey TileCountNoneVoided = ResourceKey.For("money.expenses.tile.count.none_voided");

    /// <summary>
    /// This is the count tile's small-print line, used when the period does have voided bills to
    /// speak of.
    /// </summary>
    public static readonly ResourceKey TileCountLine = ResourceKey.For("money.expenses.tile.count.line");

    // ---- The table, its empty reads and its truncation note ---------------------

    public static readonly ResourceKey TableCaption = ResourceKey.For("money.expenses.table.caption");
    /// <summary>
    /// Each column key is also in Labels under column_*, so a changed wording shows up in the
    /// acceptance test.
    /// </summary>
    public static readonly ResourceKey ColumnNumber = ResourceKey.For("money.expenses.column.number");
    public static readonly ResourceKey ColumnWhat = ResourceKey.For("money.expenses.column.what");
    public static readonly ResourceKey ColumnNote = ResourceKey.For("money.expenses.column.note");
    public static readonly ResourceKey ColumnFrom = ResourceKey.For("money.expenses.column.from");
    public static readonly ResourceKey ColumnBy = ResourceKey.For("money.expenses.column.by");
    public static readonly ResourceKey ColumnAmount = ResourceKey.For("money.expenses.column.amount");

    /// <summary>The "Voided" pill, named and never discounted from the period read.</summary>
    public static readonly ResourceKey PillVoided = ResourceKey.For("money.expenses.pill.voided");

    /// <summary>The picture before any expense exists — "No expenses yet".</summary>
    public static readonly ResourceKey EmptyHeading = ResourceKey.For("money.expenses.empty.heading");

    /// <summary>The sentence under it — once a bill has been entered, every outflow from the till goes in via New.</summary>
    public static readonly ResourceKey EmptyText = ResourceKey.For("money.expenses.empty.text");

    /// <summary>
    /// These two empty reads are kept apart from EmptyHeading and EmptyText, so that a filtered
    /// list and a search with no hits say different things.
    /// </summary>
    public static readonly ResourceKey EmptyFiltered = ResourceKey.For("money.expenses.empty.filtered");
    public static readonly ResourceKey EmptySearch = ResourceKey.For("money.expenses.empty.search");
    /// <summary>
    /// The expenses Truncated key is under money.expenses.*, separate from the statement screen's
    /// field of the same name.
    /// </summary>
    public static readonly ResourceKey Truncated = ResourceKey.For("money.expenses.truncated");

    // ---- The screen's two app-level notices -------------------------------------

    public static readonly ResourceKey Refused = ResourceKey.For("money.expenses.refused");
    /// <summary>
    /// Refused and Failed are the screen's two app-level notices, apart from the form's Refuse*
    /// sentences.
    /// </summary>
    public static readonly ResourceKey Failed = ResourceKey.For("money.expenses.failed");

    /// <summary>
    /// The posted bill's sentence — what left the till, and "Allow over it" when
    /// that took it to the limit.
    /// </summary>
    public static readonly ResourceKey NoticeSaved = ResourceKey.For("money.expenses.notice.saved");

    /// <summary>The void's own sentence — the bill gone, the amount back in the till.</summary>
    public static readonly ResourceKey NoticeVoided = ResourceKey.For("money.expenses.notice.voided");

    // ---- The form ----------------------------------------------------------------

    public static readonly ResourceKey FormTitle = ResourceKey.For("money.expenses.form.title");
    /// <summary>
    /// The title and subtitle both appear in Labels, with FormHow, FormWhat and the rest after
    /// them.
    /// </summary>
    public static readonly ResourceKey FormSubtitle = ResourceKey.For("money.expenses.form.subtitle");

    /// <summary>The one consequence line between Amount and What. Names the and-keep-going route.</summary>
    public static readonly ResourceKey FormHow = ResourceKey.For("money.expenses.form.how");

    /// <summary>"Paid taxi home" — the deliberate divergence from the liabilities form's from=had; what the picker below lists.</summary>
    public static readonly ResourceKey FormWhat = ResourceKey.For("money.expenses.form.what");

    /// <summary>
    /// The placeholder for the What field, kept in Labels as form_what_placeholder.
    /// </summary>
    public static readonly ResourceKey FormWhatPlaceholder = ResourceKey.For("money.expenses.form.what_placeholder");
    public static readonly ResourceKey FormFrom = ResourceKey.For("money.expenses.form.from");
    public static readonly ResourceKey FormNote = ResourceKey.For("money.expenses.form.note");
    public static readonly ResourceKey FormNotePlaceholder = ResourceKey.For("money.expenses.form.note_placeholder");

    /// <summary>A sample sum beside the balance — posted to nothing.</summary>
    public static readonly ResourceKey FormLeaves = ResourceKey.For("money.expenses.form.leaves");

    /// <summary>What the form says beside Amount until two accounts are chosen.</summary>
    public static readonly ResourceKey FormLeavesNoBalance = ResourceKey.For("money.expenses.form.leaves_no_balance");

    /// <summary>"Over today's limit of {0}." — the sentence that brings the toggle in, naming the limit.</summary>
    public static readonly ResourceKey FormOver = ResourceKey.For("money.expenses.form.over");

    /// <summary>"Save this expense anyway?" — the question under the sentence.</summary>
    public static readonly ResourceKey FormOverAsk = ResourceKey.For("money.expenses.form.over_ask");

    /// <summary>
    /// The over-limit toggle's label follows FormOver and FormOverAsk, which bring it in.
    /// </summary>
    public static readonly ResourceKey FormOverAllow = ResourceKey.For("money.expenses.form.over_allow");
    public static readonly ResourceKey FormCancel = ResourceKey.For("money.expenses.form.cancel");
    public static readonly ResourceKey FormSaveAnother = ResourceKey.For("money.expenses.form.save_another");
    public static readonly ResourceKey FormSave = ResourceKey.For("money.expenses.form.save");

    /// <summary>
    /// The picker's keys go under money.expenses.picker.*. Both are in Labels.
    /// </summary>
    public static readonly ResourceKey PickerNoResults = ResourceKey.For("money.expenses.picker.no_results");
    public static readonly ResourceKey PickerClear = ResourceKey.For("money.expenses.picker.clear");

    // ---- The form's refusal sentences -------------------------------------------

    public static readonly ResourceKey RefuseAmount = ResourceKey.For("money.expenses.refuse.amount");
    /// <summary>
    /// There is one refusal key per field or cause. RefuseOverLimit below is the only one that
    /// takes two values.
    /// </summary>
    public static readonly ResourceKey RefuseCategory = ResourceKey.For("money.expenses.refuse.category");
    public static readonly ResourceKey RefuseAccount = ResourceKey.For("money.expenses.refuse.account");
    public static readonly ResourceKey RefuseUnknownCategory = ResourceKey.For("money.expenses.refuse.unknown_category");
    public static readonly ResourceKey RefuseUnknownAccount = ResourceKey.For("money.expenses.refuse.unknown_account");
    public static readonly ResourceKey RefuseInsufficient = ResourceKey.For("money.expenses.refuse.insufficient");
    public static readonly ResourceKey RefuseNoSeries = ResourceKey.For("money.expenses.refuse.no_series");
    public static readonly ResourceKey RefuseNotPermitted = ResourceKey.For("money.expenses.refuse.not_permitted");

    /// <summary>"{0} is over today's spend limit of {1}." — the toggle's reason.</summary>
    public static readonly ResourceKey RefuseOverLimit = ResourceKey.For("money.expenses.refuse.over_limit");

    /// <summary>
    /// This is the form's general failure sentence, kept apart from the screen-level Failed notice.
    /// </summary>
    public static readonly ResourceKey RefuseFailed = ResourceKey.For("money.expenses.refuse.failed");

    // ---- The detail · its Back and void, its two cards, and the strings the form and the payslip panel share

    public static readonly ResourceKey DetailBack = ResourceKey.For("money.expenses.detail.back");
    /// <summary>
    /// The detail actions and card headings are all listed in Labels under detail_*.
    /// </summary>
    public static readonly ResourceKey DetailVoid = ResourceKey.For("money.expenses.detail.void");
    public static readonly ResourceKey DetailDetails = ResourceKey.For("money.expenses.detail.details");
    public static readonly ResourceKey DetailDid = ResourceKey.For("money.expenses.detail.did");

    // ---- The detail facts · the form's labels for what the posting went on

    public static readonly ResourceKey FactAmount = ResourceKey.For("money.expenses.fact.amount");
    /// <summary>
    /// The Fact* keys are the detail card's labels for each part of the posting.
    /// </summary>
    public static readonly ResourceKey FactWhat = ResourceKey.For("money.expenses.fact.what");
    public static readonly ResourceKey FactNote = ResourceKey.For("money.expenses.fact.note");
    public static readonly ResourceKey FactFrom = ResourceKey.For("money.expenses.fact.from");

    /// <summary>When it happened — the till day and the moment it was recorded; the till day alone today.</summary>
    public static readonly ResourceKey FactWhen = ResourceKey.For("money.expenses.fact.when");
    /// <summary>
    /// This names who recorded the bill. FactVoidedBy below names who voided it.
    /// </summary>
    public static readonly ResourceKey FactBy = ResourceKey.For("money.expenses.fact.by");

    /// <summary>The void rows of the two cards, and the state word each reads.</summary>
    public static readonly ResourceKey FactVoidedOn = ResourceKey.For("money.expenses.fact.voided_on");
    /// <summary>
    /// These void rows are shown only on a voided bill, with the status words below.
    /// </summary>
    public static readonly ResourceKey FactVoidedBy = ResourceKey.For("money.expenses.fact.voided_by");
    public static readonly ResourceKey FactVoidReason = ResourceKey.For("money.expenses.fact.void_reason");
    public static readonly ResourceKey StatusPosted = ResourceKey.For("money.expenses.status.posted");
    /// <summary>
    /// Posted and Voided are the two status words a bill can read.
    /// </summary>
    public static readonly ResourceKey StatusVoided = ResourceKey.For("money.expenses.status.voided");

    /// <summary>The two sentences above the postings, on the kind of the only account either of them names.</summary>
    public static readonly ResourceKey DidTakenOut = ResourceKey.For("money.expenses.did.taken_out");
    /// <summary>
    /// These two Did* keys finish the set begun by DidTakenOut. DidNow gives the balance after the
    /// posting.
    /// </summary>
    public static readonly ResourceKey DidPutBack = ResourceKey.For("money.expenses.did.put_back");
    public static readonly ResourceKey DidNow = ResourceKey.For("money.expenses.did.now");

    /// <summary>
    /// The heading of the postings card when it holds a second account — what one of
    /// the two pays for, what we still owe, whose cash and his own money.
    /// </summary>
    public static readonly ResourceKey DetailAside = ResourceKey.For("money.expenses.detail.aside");

    /// <summary>The two sentences the same postings read in once they are concrete.</summary>
    public static readonly ResourceKey DidOut = ResourceKey.For("money.expenses.did.out");
    /// <summary>
    /// This is the other direction of DidOut.
    /// </summary>
    public static readonly ResourceKey DidIn = ResourceKey.For("money.expenses.did.in");
    /// <summary>A live bill past its third day — none after the fact can be changed.</summary>
    public static readonly ResourceKey DetailNote = ResourceKey.For("money.expenses.detail.note");

    /// <summary>A voided bill names its void instead of the refusal to void — the operation already happened.</summary>
    public static readonly ResourceKey DetailNoteVoided = ResourceKey.For("money.expenses.detail.note_voided");

    // ---- The void panel — asked of the screen, never among the routes

    public static readonly ResourceKey VoidTitle = ResourceKey.For("money.expenses.void.title");

    /// <summary>The driving sentence above the reason box — "Void this bill of one thousand rupees?".</summary>
    public static readonly ResourceKey VoidQuestion = ResourceKey.For("money.expenses.void.question");

    /// <summary>
    /// This is the consequence line under VoidQuestion, stating what voiding does.
    /// </summary>
    public static readonly ResourceKey VoidConsequence = ResourceKey.For("money.expenses.void.consequence");

    /// <summary>The "keep it" route — one action, the dialog's door for the question it was opened with.</summary>
    public static readonly ResourceKey VoidKeep = ResourceKey.For("money.expenses.void.keep");

    /// <summary>"Void bill 02 and put {0} back" — stamped with the two values the panel already holds.</summary>
    public static readonly ResourceKey VoidKeepLine = ResourceKey.For("money.expenses.void.keep_line");

    /// <summary>
    /// The reason hint and the three preset reasons. VoidRefuseReason is the refusal when no reason
    /// is given.
    /// </summary>
    public static readonly ResourceKey VoidHint = ResourceKey.For("money.expenses.void.hint");
    public static readonly ResourceKey VoidReasonAmount = ResourceKey.For("money.expenses.void.reason_amount");
    public static readonly ResourceKey VoidReasonAccount = ResourceKey.For("money.expenses.void.reason_account");
    public static readonly ResourceKey VoidReasonMistake = ResourceKey.For("money.expenses.void.reason_mistake");
    public static readonly ResourceKey VoidRefuseReason = ResourceKey.For("money.expenses.void.refuse_reason");

    /// <summary>
    /// There is one refusal per void outcome: already voided, gone, no account, not permitted, not
    /// here, and failed.
    /// </summary>
    public static readonly ResourceKey VoidRefuseAlready = ResourceKey.For("money.expenses.void.refuse_already");
    public static readonly ResourceKey VoidRefuseGone = ResourceKey.For("money.expenses.void.refuse_gone");
    public static readonly ResourceKey VoidRefuseNoAccount = ResourceKey.For("money.expenses.void.refuse_no_account");
    public static readonly ResourceKey VoidRefuseNotPermitted = ResourceKey.For("money.expenses.void.refuse_not_permitted");
    public static readonly ResourceKey VoidRefuseNotHere = ResourceKey.For("money.expenses.void.refuse_not_here");
    public static readonly ResourceKey VoidRefuseFailed = ResourceKey.For("money.expenses.void.refuse_failed");

    // ---- The payslip panel's tail ---------------------------

    /// <summary>"+{0} more — the company's payslips list every hand paid" — under nine printed; the wire names the whole count and the report does not.</summary>
    public static readonly ResourceKey PayslipsMore = ResourceKey.For("money.expenses.payslips.more");

    /// <summary>
    /// The form's field and action keys — the one place a label is looked up, for
    /// the view that arranges them and the test that asserts by them. A new control
    /// adds a line here, so the two never drift. Declared after the keys it reads,
    /// so each is already set when the map is built.
    /// </summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } = new Dictionary<string, ResourceKey>
    {
        ["find_placeholder"] = FindPlaceholder,
        ["find_name"] = FindName,
        ["find_clear"] = FindClear,
        ["new_button"] = NewButton,
        ["filters_button"] = FiltersButton,
        ["filter_from"] = FilterFrom,
        ["filter_to"] = FilterTo,
        ["filter_clear"] = FilterClear,
        ["calendar_label"] = CalendarLabel,
        ["column_number"] = ColumnNumber,
        ["column_what"] = ColumnWhat,
        ["column_note"] = ColumnNote,
        ["column_from"] = ColumnFrom,
        ["column_by"] = ColumnBy,
        ["column_amount"] = ColumnAmount,
        ["empty_heading"] = EmptyHeading,
        ["empty_text"] = EmptyText,
        ["form_title"] = FormTitle,
        ["form_subtitle"] = FormSubtitle,
        ["form_how"] = FormHow,
        ["form_what"] = FormWhat,
        ["form_what_placeholder"] = FormWhatPlaceholder,
        ["form_from"] = FormFrom,
        ["form_note"] = FormNote,
        ["required"] = CommonStringKeys.Required,
        ["form_note_placeholder"] = FormNotePlaceholder,
        ["form_cancel"] = FormCancel,
        ["form_save_another"] = FormSaveAnother,
        ["form_save"] = FormSave,
        ["picker_no_results"] = PickerNoResults,
        ["picker_clear"] = PickerClear,
        ["detail_back"] = DetailBack,
        ["detail_void"] = DetailVoid,
        ["detail_details"] = DetailDetails,
        ["detail_did"] = DetailDid,
    };
}
