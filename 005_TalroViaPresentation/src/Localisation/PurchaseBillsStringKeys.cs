/*
 * Holds one ResourceKey for each piece of wording the supplier-bill screens use, each built once
 * by ResourceKey.For from a dotted path under purchases.bills, plus a Labels map from short
 * snake_case names to some of those same keys. Static initializers run in textual order when the
 * class is first touched, and Labels is declared after every field, so its initializer reads keys
 * that are already assigned. Moving Labels above a field, or adding a field below Labels and
 * listing it in the map, would store that field's default value instead of its key. Keys left out
 * of Labels can't be found by label name; callers use the field itself. The class carries an
 * EditionFeature attribute for Feature.SuppliersAndBills.
 */
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The resource keys the Supplier Bills screens word themselves with —
/// the names the Bills window and the enter-a-bill card read.
/// </summary>
[EditionFeature(Feature.SuppliersAndBills)]
public static class PurchaseBillsStringKeys
{
    /// <summary>The Bills window's toolbar finder and filter labels.</summary>
    public static readonly ResourceKey FindPlaceholder = ResourceKey.For("purchases.bills.find.placeholder");
    /// <summary>
    /// The finder keys are in Labels under names made by dropping the purchases.bills prefix and
    /// turning dots into underscores, so purchases.bills.find.name is looked up as find_name. That
    /// pattern is written out by hand for each entry, not derived, so it does not hold for every
    /// key below.
    /// </summary>
    public static readonly ResourceKey FindName = ResourceKey.For("purchases.bills.find.name");
    public static readonly ResourceKey FindClear = ResourceKey.For("purchases.bills.find.clear");
    public static readonly ResourceKey EnterButton = ResourceKey.For("purchases.bills.enter.button");
    /// <summary>
    /// Its Labels name is spelled to_pay_button, while the To Be Paid sheet's other keys under the
    /// topay path appear in Labels as topay_ names. A lookup by label name must therefore use the
    /// exact string written in the map, not one rebuilt from the resource path.
    /// </summary>
    public static readonly ResourceKey ToPayButton = ResourceKey.For("purchases.bills.topay.button");
    public static readonly ResourceKey FiltersButton = ResourceKey.For("purchases.bills.filters.button");
    /// <summary>
    /// The path segment here is filters, but the Labels names for this key and the four after it
    /// start with filter_, as in filter_supplier. The button key just above keeps the plural, as
    /// filters_button.
    /// </summary>
    public static readonly ResourceKey FilterSupplier = ResourceKey.For("purchases.bills.filters.supplier");
    public static readonly ResourceKey FilterSupplierPlaceholder = ResourceKey.For("purchases.bills.filters.supplier_placeholder");
    public static readonly ResourceKey FilterDate = ResourceKey.For("purchases.bills.filters.date");
    public static readonly ResourceKey FilterMinimum = ResourceKey.For("purchases.bills.filters.minimum");
    public static readonly ResourceKey FilterClear = ResourceKey.For("purchases.bills.filters.clear");
    /// <summary>
    /// The picker and calendar keys are in Labels as picker_no_results, picker_clear and
    /// calendar_label.
    /// </summary>
    public static readonly ResourceKey PickerNoResults = ResourceKey.For("purchases.bills.picker.no_results");
    public static readonly ResourceKey PickerClear = ResourceKey.For("purchases.bills.picker.clear");
    public static readonly ResourceKey CalendarLabel = ResourceKey.For("purchases.bills.calendar.label");

    /// <summary>The summary row's four tiles — a label and a line each.</summary>
    public static readonly ResourceKey TileOweLabel = ResourceKey.For("purchases.bills.tile.owe.label");
    /// <summary>
    /// Only the four tile label keys, tile_owe_label through tile_later_label, are in Labels. This
    /// Line key and the other three are not, so a lookup by label name misses them and code uses
    /// the fields.
    /// </summary>
    public static readonly ResourceKey TileOweLine = ResourceKey.For("purchases.bills.tile.owe.line");
    public static readonly ResourceKey TileLateLabel = ResourceKey.For("purchases.bills.tile.late.label");
    public static readonly ResourceKey TileLateLine = ResourceKey.For("purchases.bills.tile.late.line");
    public static readonly ResourceKey TileWeekLabel = ResourceKey.For("purchases.bills.tile.week.label");
    public static readonly ResourceKey TileWeekLine = ResourceKey.For("purchases.bills.tile.week.line");
    public static readonly ResourceKey TileLaterLabel = ResourceKey.For("purchases.bills.tile.later.label");
    public static readonly ResourceKey TileLaterLine = ResourceKey.For("purchases.bills.tile.later.line");

    /// <summary>The status chips' strip name and the five choices.</summary>
    public static readonly ResourceKey ChipsName = ResourceKey.For("purchases.bills.chips.name");
    /// <summary>
    /// Labels holds chips_name but none of the five choice keys, this one included. The chips offer
    /// All but no voided choice, even though a StatusVoided key exists further down.
    /// </summary>
    public static readonly ResourceKey ChipAll = ResourceKey.For("purchases.bills.chips.all");
    public static readonly ResourceKey ChipUnpaid = ResourceKey.For("purchases.bills.chips.unpaid");
    public static readonly ResourceKey ChipPart = ResourceKey.For("purchases.bills.chips.part");
    public static readonly ResourceKey ChipOverdue = ResourceKey.For("purchases.bills.chips.overdue");
    public static readonly ResourceKey ChipPaid = ResourceKey.For("purchases.bills.chips.paid");

    /// <summary>The list table.</summary>
    public static readonly ResourceKey WaitingLink = ResourceKey.For("purchases.bills.waiting.link");
    /// <summary>
    /// WaitingLink, just above, and TableCaption have no Labels entries. The seven column keys that
    /// follow are all in Labels, each named by the last two path segments, so
    /// purchases.bills.column.owed becomes column_owed.
    /// </summary>
    public static readonly ResourceKey TableCaption = ResourceKey.For("purchases.bills.table.caption");
    public static readonly ResourceKey ColumnBill = ResourceKey.For("purchases.bills.column.bill");
    public static readonly ResourceKey ColumnSupplier = ResourceKey.For("purchases.bills.column.supplier");
    public static readonly ResourceKey ColumnDate = ResourceKey.For("purchases.bills.column.date");
    public static readonly ResourceKey ColumnDue = ResourceKey.For("purchases.bills.column.due");
    public static readonly ResourceKey ColumnTotal = ResourceKey.For("purchases.bills.column.total");
    public static readonly ResourceKey ColumnOwed = ResourceKey.For("purchases.bills.column.owed");
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("purchases.bills.column.status");

    /// <summary>The row-subject fallback and the due column's words.</summary>
    public static readonly ResourceKey RowTheirBill = ResourceKey.For("purchases.bills.row.their_bill");
    /// <summary>
    /// None of the row or due keys, from RowTheirBill to DueOnReceipt, is in Labels, so each is
    /// read through its field.
    /// </summary>
    public static readonly ResourceKey RowPaid = ResourceKey.For("purchases.bills.row.paid");
    public static readonly ResourceKey DueLate = ResourceKey.For("purchases.bills.due.late");
    public static readonly ResourceKey DueIn = ResourceKey.For("purchases.bills.due.in");
    public static readonly ResourceKey DueToday = ResourceKey.For("purchases.bills.due.today");
    public static readonly ResourceKey DueOnReceipt = ResourceKey.For("purchases.bills.due.on_receipt");

    /// <summary>The bill statuses.</summary>
    public static readonly ResourceKey StatusUnpaid = ResourceKey.For("purchases.bills.status.unpaid");
    /// <summary>
    /// These status keys have no Labels entries. Unpaid, Part, Overdue and Paid share words with
    /// the chip keys but are separate keys with paths under status rather than chips, so each can
    /// carry its own wording.
    /// </summary>
    public static readonly ResourceKey StatusPart = ResourceKey.For("purchases.bills.status.part");
    public static readonly ResourceKey StatusOverdue = ResourceKey.For("purchases.bills.status.overdue");
    public static readonly ResourceKey StatusPaid = ResourceKey.For("purchases.bills.status.paid");
    public static readonly ResourceKey StatusVoided = ResourceKey.For("purchases.bills.status.voided");

    /// <summary>The zero amount and the empty-state words.</summary>
    public static readonly ResourceKey Zero = ResourceKey.For("purchases.bills.zero");
    /// <summary>
    /// Zero, EmptyHeading and EmptyText are all in Labels, as zero, empty_heading and empty_text.
    /// </summary>
    public static readonly ResourceKey EmptyHeading = ResourceKey.For("purchases.bills.empty.heading");
    public static readonly ResourceKey EmptyText = ResourceKey.For("purchases.bills.empty.text");

    /// <summary>Two more empty states: behind a filter, and behind a search.</summary>
    public static readonly ResourceKey EmptyFiltered = ResourceKey.For("purchases.bills.empty.filtered");
    /// <summary>
    /// Unlike the plain empty-state pair above, EmptyFiltered and EmptySearch have no Labels
    /// entries.
    /// </summary>
    public static readonly ResourceKey EmptySearch = ResourceKey.For("purchases.bills.empty.search");

    /// <summary>Refusal, failure and missing-bill notices.</summary>
    public static readonly ResourceKey Refused = ResourceKey.For("purchases.bills.refused");
    /// <summary>
    /// Of these four, only BackBills has a Labels name, back_bills. Refused, Failed and BillGone
    /// are reached through their fields.
    /// </summary>
    public static readonly ResourceKey Failed = ResourceKey.For("purchases.bills.failed");
    public static readonly ResourceKey BillGone = ResourceKey.For("purchases.bills.bill.gone");
    public static readonly ResourceKey BackBills = ResourceKey.For("purchases.bills.back.bills");

    /// <summary>The To Be Billed sheet — what came in and has not been billed.</summary>
    public static readonly ResourceKey WaitingTitle = ResourceKey.For("purchases.bills.waiting.title");
    /// <summary>
    /// WaitingTitle and WaitingNote are in Labels, but WaitingCaption is not. Every WaitingColumn
    /// key that follows is in Labels, named waiting_column_ plus its last path segment.
    /// </summary>
    public static readonly ResourceKey WaitingNote = ResourceKey.For("purchases.bills.waiting.note");
    public static readonly ResourceKey WaitingCaption = ResourceKey.For("purchases.bills.waiting.caption");
    public static readonly ResourceKey WaitingColumnDelivery = ResourceKey.For("purchases.bills.waiting.column.delivery");
    public static readonly ResourceKey WaitingColumnCame = ResourceKey.For("purchases.bills.waiting.column.came");
    public static readonly ResourceKey WaitingColumnReference = ResourceKey.For("purchases.bills.waiting.column.reference");
    public static readonly ResourceKey WaitingColumnWorth = ResourceKey.For("purchases.bills.waiting.column.worth");
    public static readonly ResourceKey WaitingColumnAction = ResourceKey.For("purchases.bills.waiting.column.action");
    public static readonly ResourceKey WaitingEnter = ResourceKey.For("purchases.bills.waiting.enter");
    /// <summary>
    /// WaitingAndMore is the one key from this part of the sheet that is missing from Labels;
    /// WaitingEnter and both empty-state keys are present.
    /// </summary>
    public static readonly ResourceKey WaitingAndMore = ResourceKey.For("purchases.bills.waiting.and_more");
    public static readonly ResourceKey WaitingEmptyHeading = ResourceKey.For("purchases.bills.waiting.empty.heading");
    public static readonly ResourceKey WaitingEmptyText = ResourceKey.For("purchases.bills.waiting.empty.text");

    /// <summary>The To Be Paid sheet — how much is owed and how late it is.</summary>
    public static readonly ResourceKey ToPayFindPlaceholder = ResourceKey.For("purchases.bills.topay.find.placeholder");
    /// <summary>
    /// Both finder keys of this sheet are in Labels, as topay_find_placeholder and topay_find_name.
    /// They are separate from the Bills window's find_placeholder and find_name pair, so the two
    /// finders can be worded differently.
    /// </summary>
    public static readonly ResourceKey ToPayFindName = ResourceKey.For("purchases.bills.topay.find.name");
    /// <summary>
    /// All seven column keys, from who to pay, are in Labels with topay_column_ names.
    /// </summary>
    public static readonly ResourceKey ToPayColumnWho = ResourceKey.For("purchases.bills.topay.column.who");
    public static readonly ResourceKey ToPayColumnBills = ResourceKey.For("purchases.bills.topay.column.bills");
    public static readonly ResourceKey ToPayColumnLate = ResourceKey.For("purchases.bills.topay.column.late");
    public static readonly ResourceKey ToPayColumnWeek = ResourceKey.For("purchases.bills.topay.column.week");
    public static readonly ResourceKey ToPayColumnLater = ResourceKey.For("purchases.bills.topay.column.later");
    public static readonly ResourceKey ToPayColumnOwe = ResourceKey.For("purchases.bills.topay.column.owe");
    public static readonly ResourceKey ToPayColumnPay = ResourceKey.For("purchases.bills.topay.column.pay");
    public static readonly ResourceKey ToPayPay = ResourceKey.For("purchases.bills.topay.pay");
    /// <summary>
    /// ToPayPayName, ToPayContact and ToPayNote are not in Labels, while ToPayPay, just above, is
    /// listed as topay_pay.
    /// </summary>
    public static readonly ResourceKey ToPayPayName = ResourceKey.For("purchases.bills.topay.pay_name");
    public static readonly ResourceKey ToPayContact = ResourceKey.For("purchases.bills.topay.contact");
    public static readonly ResourceKey ToPayNote = ResourceKey.For("purchases.bills.topay.note");
    /// <summary>
    /// The To Be Paid empty state is in Labels as topay_empty_heading and topay_empty_text.
    /// </summary>
    public static readonly ResourceKey ToPayEmptyHeading = ResourceKey.For("purchases.bills.topay.empty.heading");
    public static readonly ResourceKey ToPayEmptyText = ResourceKey.For("purchases.bills.topay.empty.text");

    /// <summary>The document card's actions.</summary>
    public static readonly ResourceKey DocAside = ResourceKey.For("purchases.bills.doc.aside");
    /// <summary>
    /// DocAside and DocPay have no Labels entries. DocReturn and DocVoid do, as doc_return and
    /// doc_void.
    /// </summary>
    public static readonly ResourceKey DocPay = ResourceKey.For("purchases.bills.doc.pay");
    public static readonly ResourceKey DocReturn = ResourceKey.For("purchases.bills.doc.return");
    public static readonly ResourceKey DocVoid = ResourceKey.For("purchases.bills.doc.void");

    /// <summary>The document card: its pages, facts and values.</summary>
    public static readonly ResourceKey DocDetails = ResourceKey.For("purchases.bills.doc.details");
    /// <summary>
    /// The three page keys are in Labels as doc_details, doc_lines and doc_payments.
    /// </summary>
    public static readonly ResourceKey DocLines = ResourceKey.For("purchases.bills.doc.lines");
    public static readonly ResourceKey DocPayments = ResourceKey.For("purchases.bills.doc.payments");
    /// <summary>
    /// FactSupplier is in Labels as fact_supplier. The facts from FactTheir down to FactVoidReason
    /// are not, so a lookup by label name misses them.
    /// </summary>
    public static readonly ResourceKey FactSupplier = ResourceKey.For("purchases.bills.fact.supplier");
    public static readonly ResourceKey FactTheir = ResourceKey.For("purchases.bills.fact.their");
    public static readonly ResourceKey FactDate = ResourceKey.For("purchases.bills.fact.date");
    public static readonly ResourceKey FactDue = ResourceKey.For("purchases.bills.fact.due");
    public static readonly ResourceKey FactEntered = ResourceKey.For("purchases.bills.fact.entered");
    public static readonly ResourceKey FactNote = ResourceKey.For("purchases.bills.fact.note");
    public static readonly ResourceKey FactNotRecorded = ResourceKey.For("purchases.bills.fact.not_recorded");
    public static readonly ResourceKey FactVoidedBy = ResourceKey.For("purchases.bills.fact.voided_by");
    public static readonly ResourceKey FactVoidedByValue = ResourceKey.For("purchases.bills.fact.voided_by_value");
    public static readonly ResourceKey FactVoidReason = ResourceKey.For("purchases.bills.fact.void_reason");
    /// <summary>
    /// FactReceipts and the four facts after it, through FactReturned, are in Labels under fact_
    /// names. DueValue, ReceiptDetail and PaymentVoided, which close this group, are not.
    /// </summary>
    public static readonly ResourceKey FactReceipts = ResourceKey.For("purchases.bills.fact.receipts");
    public static readonly ResourceKey FactTotal = ResourceKey.For("purchases.bills.fact.total");
    public static readonly ResourceKey FactPaid = ResourceKey.For("purchases.bills.fact.paid");
    public static readonly ResourceKey FactOwed = ResourceKey.For("purchases.bills.fact.owed");
    public static readonly ResourceKey FactReturned = ResourceKey.For("purchases.bills.fact.returned");
    public static readonly ResourceKey DueValue = ResourceKey.For("purchases.bills.due.value");
    public static readonly ResourceKey ReceiptDetail = ResourceKey.For("purchases.bills.receipt.detail");
    public static readonly ResourceKey PaymentVoided = ResourceKey.For("purchases.bills.payment.voided");

    /// <summary>The lines page.</summary>
    public static readonly ResourceKey LinesCount = ResourceKey.For("purchases.bills.lines.count");
    /// <summary>
    /// LinesCount, LinesWord and ReceiptsWord have no Labels names.
    /// </summary>
    public static readonly ResourceKey LinesWord = ResourceKey.For("purchases.bills.lines.word");
    public static readonly ResourceKey ReceiptsWord = ResourceKey.For("purchases.bills.receipts.word");
    /// <summary>
    /// The five column keys from LineProduct to LineTotal are in Labels as line_product through
    /// line_total. LineReceiptPrice and the two sign keys after it are not.
    /// </summary>
    public static readonly ResourceKey LineProduct = ResourceKey.For("purchases.bills.line.product");
    public static readonly ResourceKey LineQuantity = ResourceKey.For("purchases.bills.line.quantity");
    public static readonly ResourceKey LineCost = ResourceKey.For("purchases.bills.line.cost");
    public static readonly ResourceKey LineDifference = ResourceKey.For("purchases.bills.line.difference");
    public static readonly ResourceKey LineTotal = ResourceKey.For("purchases.bills.line.total");
    public static readonly ResourceKey LineReceiptPrice = ResourceKey.For("purchases.bills.line.receipt_price");
    /// <summary>
    /// DiffPlus and DiffMinus share the diff path with DiffMore, DiffLess and the two DiffLine keys
    /// of the matched card further down. All six are distinct keys, so changing one wording leaves
    /// the others as they are.
    /// </summary>
    public static readonly ResourceKey DiffPlus = ResourceKey.For("purchases.bills.diff.plus");
    public static readonly ResourceKey DiffMinus = ResourceKey.For("purchases.bills.diff.minus");

    /// <summary>The four final notes of the lines page.</summary>
    public static readonly ResourceKey FootNoteReceipts = ResourceKey.For("purchases.bills.foot.note_receipts");
    /// <summary>
    /// None of the four foot-note keys is in Labels.
    /// </summary>
    public static readonly ResourceKey FootNoteQuick = ResourceKey.For("purchases.bills.foot.note_quick");
    public static readonly ResourceKey FootNoteOwn = ResourceKey.For("purchases.bills.foot.note_own");
    public static readonly ResourceKey FootNoteVoided = ResourceKey.For("purchases.bills.foot.note_voided");

    /// <summary>The void question, its reasons and its refusal words.</summary>
    public static readonly ResourceKey VoidTitle = ResourceKey.For("purchases.bills.void.title");
    /// <summary>
    /// No void key is in Labels. The question, three consequences, the keep action, three reasons
    /// and eight refusals are all read through their fields.
    /// </summary>
    public static readonly ResourceKey VoidQuestion = ResourceKey.For("purchases.bills.void.question");
    public static readonly ResourceKey VoidConsequenceReceipts = ResourceKey.For("purchases.bills.void.consequence_receipts");
    public static readonly ResourceKey VoidConsequenceGoods = ResourceKey.For("purchases.bills.void.consequence_goods");
    public static readonly ResourceKey VoidConsequenceDevices = ResourceKey.For("purchases.bills.void.consequence_devices");
    public static readonly ResourceKey VoidKeep = ResourceKey.For("purchases.bills.void.keep");
    public static readonly ResourceKey VoidReasonSupplier = ResourceKey.For("purchases.bills.void.reason_supplier");
    public static readonly ResourceKey VoidReasonPrices = ResourceKey.For("purchases.bills.void.reason_prices");
    public static readonly ResourceKey VoidReasonMistake = ResourceKey.For("purchases.bills.void.reason_mistake");
    /// <summary>
    /// The void refusals sit under void.refuse_ and the save refusals further down sit under
    /// refuse. So VoidRefuseNotPermitted and RefuseNotPermitted are distinct keys, as are
    /// VoidRefuseFailed and RefuseFailed, and each pair can carry different wording.
    /// </summary>
    public static readonly ResourceKey VoidRefusePayments = ResourceKey.For("purchases.bills.void.refuse_payments");
    public static readonly ResourceKey VoidRefuseDoor = ResourceKey.For("purchases.bills.void.refuse_door");
    public static readonly ResourceKey VoidRefuseReturns = ResourceKey.For("purchases.bills.void.refuse_returns");
    public static readonly ResourceKey VoidRefuseStock = ResourceKey.For("purchases.bills.void.refuse_stock");
    public static readonly ResourceKey VoidRefuseAlready = ResourceKey.For("purchases.bills.void.refuse_already");
    public static readonly ResourceKey VoidRefuseMissing = ResourceKey.For("purchases.bills.void.refuse_missing");
    public static readonly ResourceKey VoidRefuseNotPermitted = ResourceKey.For("purchases.bills.void.refuse_not_permitted");
    public static readonly ResourceKey VoidRefuseFailed = ResourceKey.For("purchases.bills.void.refuse_failed");

    /// <summary>The void-completion notices and the saved notice.</summary>
    public static readonly ResourceKey NoticeVoidedReceipts = ResourceKey.For("purchases.bills.notice.voided_receipts");
    /// <summary>
    /// The notice keys have no Labels entries. NoticeVoidedReceipts and NoticeVoidedGoods match
    /// VoidConsequenceReceipts and VoidConsequenceGoods by name, but they are separate keys from
    /// those.
    /// </summary>
    public static readonly ResourceKey NoticeVoidedGoods = ResourceKey.For("purchases.bills.notice.voided_goods");
    public static readonly ResourceKey NoticeSaved = ResourceKey.For("purchases.bills.notice.saved");

    /// <summary>The duplicate-warning question's tail and its link.</summary>
    public static readonly ResourceKey DuplicateAfter = ResourceKey.For("purchases.bills.duplicate.after");
    /// <summary>
    /// DuplicateAfter, DuplicateOpen and EnterDuplicate, from the enter-a-bill group below, have no
    /// Labels entries.
    /// </summary>
    public static readonly ResourceKey DuplicateOpen = ResourceKey.For("purchases.bills.duplicate.open");

    /// <summary>The enter-a-bill card's own words.</summary>
    public static readonly ResourceKey EnterTitle = ResourceKey.For("purchases.bills.enter.title");
    /// <summary>
    /// The card's title, status, save and card keys are in Labels under enter_ names.
    /// </summary>
    public static readonly ResourceKey EnterStatus = ResourceKey.For("purchases.bills.enter.status");
    public static readonly ResourceKey EnterSave = ResourceKey.For("purchases.bills.enter.save");
    public static readonly ResourceKey EnterCard = ResourceKey.For("purchases.bills.enter.card");
    /// <summary>
    /// The five field keys are in Labels as field_supplier through field_note. Their path segment
    /// is field, so they are separate from the fact keys of the document card, such as
    /// FactSupplier.
    /// </summary>
    public static readonly ResourceKey FieldSupplier = ResourceKey.For("purchases.bills.field.supplier");
    public static readonly ResourceKey FieldNumber = ResourceKey.For("purchases.bills.field.number");
    public static readonly ResourceKey FieldDate = ResourceKey.For("purchases.bills.field.date");
    public static readonly ResourceKey FieldDue = ResourceKey.For("purchases.bills.field.due");
    public static readonly ResourceKey FieldNote = ResourceKey.For("purchases.bills.field.note");
    /// <summary>
    /// EnterTerms, EnterTermsNone and EnterDuplicate are not in Labels. EnterLines and
    /// EnterLinesHint, just below, are.
    /// </summary>
    public static readonly ResourceKey EnterTerms = ResourceKey.For("purchases.bills.enter.terms");
    public static readonly ResourceKey EnterTermsNone = ResourceKey.For("purchases.bills.enter.terms_none");
    public static readonly ResourceKey EnterDuplicate = ResourceKey.For("purchases.bills.enter.duplicate");
    public static readonly ResourceKey EnterLines = ResourceKey.For("purchases.bills.enter.lines");
    public static readonly ResourceKey EnterLinesHint = ResourceKey.For("purchases.bills.enter.lines_hint");
    /// <summary>
    /// MatchedOne, MatchedMany and MatchedDetailOne have no Labels entries.
    /// </summary>
    public static readonly ResourceKey MatchedOne = ResourceKey.For("purchases.bills.matched.one");
    public static readonly ResourceKey MatchedMany = ResourceKey.For("purchases.bills.matched.many");
    public static readonly ResourceKey MatchedDetailOne = ResourceKey.For("purchases.bills.matched.detail_one");
    /// <summary>
    /// MatchAnother and MatchAdd are in Labels as match_another and match_add. MatchAddName,
    /// MatchHeading, MatchNone and MatchDetail are not.
    /// </summary>
    public static readonly ResourceKey MatchAnother = ResourceKey.For("purchases.bills.match.another");
    public static readonly ResourceKey MatchAdd = ResourceKey.For("purchases.bills.match.add");
    public static readonly ResourceKey MatchAddName = ResourceKey.For("purchases.bills.match.add_name");
    public static readonly ResourceKey MatchHeading = ResourceKey.For("purchases.bills.match.heading");
    public static readonly ResourceKey MatchNone = ResourceKey.For("purchases.bills.match.none");
    public static readonly ResourceKey MatchDetail = ResourceKey.For("purchases.bills.match.detail");

    /// <summary>
    /// The matched card's columns, totals, difference lines, sentences and
    /// account words, its receipt problems and its refusal words.
    /// </summary>
    public static readonly ResourceKey EnterColumnReceipt = ResourceKey.For("purchases.bills.enter.column_receipt");
    /// <summary>
    /// EnterColumnReceipt and EnterColumnBill are in Labels. EnterPriceName and EnterLineProblem
    /// are not.
    /// </summary>
    public static readonly ResourceKey EnterColumnBill = ResourceKey.For("purchases.bills.enter.column_bill");
    public static readonly ResourceKey EnterPriceName = ResourceKey.For("purchases.bills.enter.price_name");
    public static readonly ResourceKey EnterLineProblem = ResourceKey.For("purchases.bills.enter.line_problem");
    /// <summary>
    /// The three total keys are in Labels as total_receipt, total_bill and total_difference. The
    /// Diff, Sentence and Account keys after them are not.
    /// </summary>
    public static readonly ResourceKey TotalReceipt = ResourceKey.For("purchases.bills.total.receipt");
    public static readonly ResourceKey TotalBill = ResourceKey.For("purchases.bills.total.bill");
    public static readonly ResourceKey TotalDifference = ResourceKey.For("purchases.bills.total.difference");
    public static readonly ResourceKey DiffMore = ResourceKey.For("purchases.bills.diff.more");
    public static readonly ResourceKey DiffLess = ResourceKey.For("purchases.bills.diff.less");
    public static readonly ResourceKey DiffLineOne = ResourceKey.For("purchases.bills.diff.line_one");
    public static readonly ResourceKey DiffLineMany = ResourceKey.For("purchases.bills.diff.line_many");
    public static readonly ResourceKey SentencePlain = ResourceKey.For("purchases.bills.sentence.plain");
    public static readonly ResourceKey SentencePlainSame = ResourceKey.For("purchases.bills.sentence.plain_same");
    public static readonly ResourceKey SentenceAccount = ResourceKey.For("purchases.bills.sentence.account");
    public static readonly ResourceKey AccountOwe = ResourceKey.For("purchases.bills.account.owe");
    public static readonly ResourceKey AccountOwed = ResourceKey.For("purchases.bills.account.owed");
    public static readonly ResourceKey AccountClear = ResourceKey.For("purchases.bills.account.clear");
    /// <summary>
    /// EnterCancel is the last key with a Labels name, enter_cancel. None of the receipt-problem or
    /// refusal keys after it is in Labels.
    /// </summary>
    public static readonly ResourceKey EnterCancel = ResourceKey.For("purchases.bills.enter.cancel");
    public static readonly ResourceKey EnterReceiptGone = ResourceKey.For("purchases.bills.enter.receipt_gone");
    public static readonly ResourceKey EnterReceiptVoided = ResourceKey.For("purchases.bills.enter.receipt_voided");
    public static readonly ResourceKey EnterReceiptNoBill = ResourceKey.For("purchases.bills.enter.receipt_no_bill");
    public static readonly ResourceKey EnterReceiptBilled = ResourceKey.For("purchases.bills.enter.receipt_billed");
    /// <summary>
    /// These refusal keys share the refuse path segment and none is in Labels, so each is read
    /// through its field.
    /// </summary>
    public static readonly ResourceKey RefuseNotPermitted = ResourceKey.For("purchases.bills.refuse.not_permitted");
    public static readonly ResourceKey RefuseNoReceipts = ResourceKey.For("purchases.bills.refuse.no_receipts");
    public static readonly ResourceKey RefuseUnknownReceipt = ResourceKey.For("purchases.bills.refuse.unknown_receipt");
    public static readonly ResourceKey RefuseOtherSupplier = ResourceKey.For("purchases.bills.refuse.other_supplier");
    public static readonly ResourceKey RefuseVoided = ResourceKey.For("purchases.bills.refuse.voided");
    public static readonly ResourceKey RefuseBilled = ResourceKey.For("purchases.bills.refuse.billed");
    public static readonly ResourceKey RefuseNotBillable = ResourceKey.For("purchases.bills.refuse.not_billable");
    public static readonly ResourceKey RefusePlaces = ResourceKey.For("purchases.bills.refuse.places");
    public static readonly ResourceKey RefuseNamedTwice = ResourceKey.For("purchases.bills.refuse.named_twice");
    public static readonly ResourceKey RefusePriceNegative = ResourceKey.For("purchases.bills.refuse.price_negative");
    public static readonly ResourceKey RefuseReconcile = ResourceKey.For("purchases.bills.refuse.reconcile");
    public static readonly ResourceKey RefuseSeries = ResourceKey.For("purchases.bills.refuse.series");
    public static readonly ResourceKey RefuseInsufficient = ResourceKey.For("purchases.bills.refuse.insufficient");
    public static readonly ResourceKey RefuseSupplier = ResourceKey.For("purchases.bills.refuse.supplier");
    /// <summary>
    /// When a key is added and listed in Labels, note that the map is built with index
    /// initializers, which assign through the dictionary's indexer. A label name written twice
    /// keeps the later key without any error instead of throwing. Lookups use Dictionary's default
    /// string comparison, so they are ordinal and case-sensitive, and Enter_Title would not find
    /// enter_title.
    /// </summary>
    public static readonly ResourceKey RefuseFailed = ResourceKey.For("purchases.bills.refuse.failed");

    /// <summary>The label name to resource key map.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } = new Dictionary<string, ResourceKey>
    {
        ["find_placeholder"] = FindPlaceholder,
        ["find_name"] = FindName,
        ["find_clear"] = FindClear,
        ["enter_button"] = EnterButton,
        ["to_pay_button"] = ToPayButton,
        ["filters_button"] = FiltersButton,
        ["filter_supplier"] = FilterSupplier,
        ["filter_supplier_placeholder"] = FilterSupplierPlaceholder,
        ["filter_date"] = FilterDate,
        ["filter_minimum"] = FilterMinimum,
        ["filter_clear"] = FilterClear,
        ["picker_no_results"] = PickerNoResults,
        ["picker_clear"] = PickerClear,
        ["calendar_label"] = CalendarLabel,
        ["tile_owe_label"] = TileOweLabel,
        ["tile_late_label"] = TileLateLabel,
        ["tile_week_label"] = TileWeekLabel,
        ["tile_later_label"] = TileLaterLabel,
        ["chips_name"] = ChipsName,
        ["column_bill"] = ColumnBill,
        ["column_supplier"] = ColumnSupplier,
        ["column_date"] = ColumnDate,
        ["column_due"] = ColumnDue,
        ["column_total"] = ColumnTotal,
        ["column_owed"] = ColumnOwed,
        ["column_status"] = ColumnStatus,
        ["zero"] = Zero,
        ["empty_heading"] = EmptyHeading,
        ["empty_text"] = EmptyText,
        ["back_bills"] = BackBills,
        ["waiting_title"] = WaitingTitle,
        ["waiting_note"] = WaitingNote,
        ["waiting_column_delivery"] = WaitingColumnDelivery,
        ["waiting_column_came"] = WaitingColumnCame,
        ["waiting_column_reference"] = WaitingColumnReference,
        ["waiting_column_worth"] = WaitingColumnWorth,
        ["waiting_column_action"] = WaitingColumnAction,
        ["waiting_enter"] = WaitingEnter,
        ["waiting_empty_heading"] = WaitingEmptyHeading,
        ["waiting_empty_text"] = WaitingEmptyText,
        ["topay_find_placeholder"] = ToPayFindPlaceholder,
        ["topay_find_name"] = ToPayFindName,
        ["topay_column_who"] = ToPayColumnWho,
        ["topay_column_bills"] = ToPayColumnBills,
        ["topay_column_late"] = ToPayColumnLate,
        ["topay_column_week"] = ToPayColumnWeek,
        ["topay_column_later"] = ToPayColumnLater,
        ["topay_column_owe"] = ToPayColumnOwe,
        ["topay_column_pay"] = ToPayColumnPay,
        ["topay_pay"] = ToPayPay,
        ["topay_empty_heading"] = ToPayEmptyHeading,
        ["topay_empty_text"] = ToPayEmptyText,
        ["doc_return"] = DocReturn,
        ["doc_void"] = DocVoid,
        ["doc_details"] = DocDetails,
        ["doc_lines"] = DocLines,
        ["doc_payments"] = DocPayments,
        ["fact_supplier"] = FactSupplier,
        ["fact_receipts"] = FactReceipts,
        ["fact_total"] = FactTotal,
        ["fact_paid"] = FactPaid,
        ["fact_owed"] = FactOwed,
        ["fact_returned"] = FactReturned,
        ["line_product"] = LineProduct,
        ["line_quantity"] = LineQuantity,
        ["line_cost"] = LineCost,
        ["line_difference"] = LineDifference,
        ["line_total"] = LineTotal,
        ["enter_title"] = EnterTitle,
        ["enter_status"] = EnterStatus,
        ["enter_save"] = EnterSave,
        ["enter_card"] = EnterCard,
        ["field_supplier"] = FieldSupplier,
        ["field_number"] = FieldNumber,
        ["field_date"] = FieldDate,
        ["field_due"] = FieldDue,
        ["field_note"] = FieldNote,
        ["enter_lines"] = EnterLines,
        ["enter_lines_hint"] = EnterLinesHint,
        ["match_another"] = MatchAnother,
        ["match_add"] = MatchAdd,
        ["enter_column_receipt"] = EnterColumnReceipt,
        ["enter_column_bill"] = EnterColumnBill,
        ["total_receipt"] = TotalReceipt,
        ["total_bill"] = TotalBill,
        ["total_difference"] = TotalDifference,
        ["enter_cancel"] = EnterCancel,
    };
}
