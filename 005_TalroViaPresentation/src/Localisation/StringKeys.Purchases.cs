/*
 * Holds the Orders screen's text keys as static readonly fields on one static class, grouped under
 * comments by part of the screen. Each field is built by ResourceKey.For from a fixed string:
 * "purchases.orders." followed by the field name in lower-case hyphenated form, as SearchClear
 * becomes "search-clear". Callers refer to the field, so each string is written in exactly one
 * place. No two fields in the class pass the same string, and a new key should keep both the
 * prefix and the naming pattern.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The Orders screen's words, kept beside its code.
/// </summary>
public static class PurchaseOrdersStringKeys
{
    // The header.
    public static readonly ResourceKey Search = ResourceKey.For("purchases.orders.search");
    /// <summary>
    /// SearchName and SearchClear have their own strings apart from Search, so each can be reworded
    /// without touching the others.
    /// </summary>
    public static readonly ResourceKey SearchName = ResourceKey.For("purchases.orders.search-name");
    public static readonly ResourceKey SearchClear = ResourceKey.For("purchases.orders.search-clear");
    /// <summary>
    /// KeyEscape sits with the header keys, while KeyEnter appears much later among the sharing
    /// keys. Both use the same "key-" form for the string.
    /// </summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("purchases.orders.key-escape");
    public static readonly ResourceKey New = ResourceKey.For("purchases.orders.new");

    // The filters.
    public static readonly ResourceKey Filters = ResourceKey.For("purchases.orders.filters");
    /// <summary>
    /// FiltersClear passes "filters-clear", a different string from SearchClear's "search-clear",
    /// so clearing the filters and clearing the search each carry their own wording.
    /// </summary>
    public static readonly ResourceKey FiltersClear = ResourceKey.For("purchases.orders.filters-clear");
    public static readonly ResourceKey FilterSupplier = ResourceKey.For("purchases.orders.filter-supplier");
    /// <summary>
    /// FilterAnySupplier and FilterAnyLocation pair with FilterSupplier and FilterLocation,
    /// inserting "any-" after "filter-" in the string.
    /// </summary>
    public static readonly ResourceKey FilterAnySupplier = ResourceKey.For("purchases.orders.filter-any-supplier");
    public static readonly ResourceKey FilterLocation = ResourceKey.For("purchases.orders.filter-location");
    public static readonly ResourceKey FilterAnyLocation = ResourceKey.For("purchases.orders.filter-any-location");
    public static readonly ResourceKey FilterDate = ResourceKey.For("purchases.orders.filter-date");
    public static readonly ResourceKey Calendar = ResourceKey.For("purchases.orders.calendar");
    /// <summary>
    /// FilterAtLeast and FilterAtMost form a pair on "filter-at-least" and "filter-at-most". They
    /// are separate from FilterDate and Calendar above them.
    /// </summary>
    public static readonly ResourceKey FilterAtLeast = ResourceKey.For("purchases.orders.filter-at-least");
    public static readonly ResourceKey FilterAtMost = ResourceKey.For("purchases.orders.filter-at-most");

    // The tiles.
    public static readonly ResourceKey TileWaiting = ResourceKey.For("purchases.orders.tile-waiting");
    /// <summary>
    /// Each tile has a heading key and a "-line" key beside it, as with TileWaiting and
    /// TileWaitingLine. TileLate adds a third, TileLateNone. The waiting and drafts lines also have
    /// "-excludes" variants near the end of the class.
    /// </summary>
    public static readonly ResourceKey TileWaitingLine = ResourceKey.For("purchases.orders.tile-waiting-line");
    public static readonly ResourceKey TileLate = ResourceKey.For("purchases.orders.tile-late");
    public static readonly ResourceKey TileLateLine = ResourceKey.For("purchases.orders.tile-late-line");
    public static readonly ResourceKey TileLateNone = ResourceKey.For("purchases.orders.tile-late-none");
    public static readonly ResourceKey TileDrafts = ResourceKey.For("purchases.orders.tile-drafts");
    public static readonly ResourceKey TileDraftsLine = ResourceKey.For("purchases.orders.tile-drafts-line");

    // The status chips.
    public static readonly ResourceKey Chips = ResourceKey.For("purchases.orders.chips");
    /// <summary>
    /// ChipAll is the only chip key here without "status-" in its string. ChipDemand and
    /// ChipUnpriced near the end of the class use the same "chip-" form as ChipAll.
    /// </summary>
    public static readonly ResourceKey ChipAll = ResourceKey.For("purchases.orders.chip-all");
    /// <summary>
    /// The seven status keys run Draft, Sent, Part, Received, Closed, Cancelled and Shared, each as
    /// "status-" plus the lower-case name.
    /// </summary>
    public static readonly ResourceKey StatusDraft = ResourceKey.For("purchases.orders.status-draft");
    public static readonly ResourceKey StatusSent = ResourceKey.For("purchases.orders.status-sent");
    public static readonly ResourceKey StatusPart = ResourceKey.For("purchases.orders.status-part");
    public static readonly ResourceKey StatusReceived = ResourceKey.For("purchases.orders.status-received");
    public static readonly ResourceKey StatusClosed = ResourceKey.For("purchases.orders.status-closed");
    public static readonly ResourceKey StatusCancelled = ResourceKey.For("purchases.orders.status-cancelled");
    public static readonly ResourceKey StatusShared = ResourceKey.For("purchases.orders.status-shared");

    // The list.
    public static readonly ResourceKey TableName = ResourceKey.For("purchases.orders.table-name");
    /// <summary>
    /// The list's column keys use "column-" plus the column name. The editor's and detail's columns
    /// further down follow the same form, so no "column-" string repeats across sections.
    /// </summary>
    public static readonly ResourceKey ColumnOrder = ResourceKey.For("purchases.orders.column-order");
    public static readonly ResourceKey ColumnSupplier = ResourceKey.For("purchases.orders.column-supplier");
    public static readonly ResourceKey ColumnLines = ResourceKey.For("purchases.orders.column-lines");
    public static readonly ResourceKey ColumnTotal = ResourceKey.For("purchases.orders.column-total");
    public static readonly ResourceKey ColumnExpected = ResourceKey.For("purchases.orders.column-expected");
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("purchases.orders.column-status");
    /// <summary>
    /// NotSet and DaysLate are list keys that sit between the column headings and the row and
    /// empty-state keys.
    /// </summary>
    public static readonly ResourceKey NotSet = ResourceKey.For("purchases.orders.not-set");
    public static readonly ResourceKey DaysLate = ResourceKey.For("purchases.orders.days-late");
    public static readonly ResourceKey RowLines = ResourceKey.For("purchases.orders.row-lines");
    public static readonly ResourceKey EmptyHeading = ResourceKey.For("purchases.orders.empty-heading");
    /// <summary>
    /// EmptyHeading and EmptyText pass different strings from EmptyFiltered, so the list's two
    /// empty states each have their own wording.
    /// </summary>
    public static readonly ResourceKey EmptyText = ResourceKey.For("purchases.orders.empty-text");
    public static readonly ResourceKey EmptyFiltered = ResourceKey.For("purchases.orders.empty-filtered");
    public static readonly ResourceKey NotPermitted = ResourceKey.For("purchases.orders.not-permitted");

    // The editor.
    public static readonly ResourceKey Back = ResourceKey.For("purchases.orders.back");
    /// <summary>
    /// NewTitle passes "new-title". NewDemandTitle near the end passes "new-demand-title", so the
    /// two editor titles stay independent.
    /// </summary>
    public static readonly ResourceKey NewTitle = ResourceKey.For("purchases.orders.new-title");
    public static readonly ResourceKey SaveDraft = ResourceKey.For("purchases.orders.save-draft");

    /// <summary>
    /// Print and Share are set apart by blank lines from the save and send keys around them.
    /// Share's string "share" is also the root of the longer "share-" keys below.
    /// </summary>
    public static readonly ResourceKey Print = ResourceKey.For("purchases.orders.print");
    public static readonly ResourceKey Share = ResourceKey.For("purchases.orders.share");

    public static readonly ResourceKey SaveAndSend = ResourceKey.For("purchases.orders.save-and-send");
    /// <summary>
    /// MarkSent passes a different string from Sent, StatusSent and FactSent, so each of these four
    /// can be reworded separately.
    /// </summary>
    public static readonly ResourceKey MarkSent = ResourceKey.For("purchases.orders.mark-sent");
    public static readonly ResourceKey AskApproval = ResourceKey.For("purchases.orders.ask-approval");
    public static readonly ResourceKey Approve = ResourceKey.For("purchases.orders.approve");
    public static readonly ResourceKey OrderHeading = ResourceKey.For("purchases.orders.order-heading");
    public static readonly ResourceKey SupplierLabel = ResourceKey.For("purchases.orders.supplier-label");
    public static readonly ResourceKey SupplierPlaceholder = ResourceKey.For("purchases.orders.supplier-placeholder");
    public static readonly ResourceKey SupplierTerms = ResourceKey.For("purchases.orders.supplier-terms");
    /// <summary>
    /// SupplierTermsNow is a separate string from SupplierTerms. Either can change without
    /// affecting the other.
    /// </summary>
    public static readonly ResourceKey SupplierTermsNow = ResourceKey.For("purchases.orders.supplier-terms-now");
    public static readonly ResourceKey LocationLabel = ResourceKey.For("purchases.orders.location-label");
    public static readonly ResourceKey OrderDateLabel = ResourceKey.For("purchases.orders.order-date-label");
    public static readonly ResourceKey ExpectedLabel = ResourceKey.For("purchases.orders.expected-label");
    public static readonly ResourceKey NoteLabel = ResourceKey.For("purchases.orders.note-label");
    public static readonly ResourceKey NoteHint = ResourceKey.For("purchases.orders.note-hint");
    public static readonly ResourceKey ProductsHeading = ResourceKey.For("purchases.orders.products-heading");
    public static readonly ResourceKey ProductsCaption = ResourceKey.For("purchases.orders.products-caption");
    public static readonly ResourceKey ScanPlaceholder = ResourceKey.For("purchases.orders.scan-placeholder");
    public static readonly ResourceKey ScanName = ResourceKey.For("purchases.orders.scan-name");
    public static readonly ResourceKey AddLow = ResourceKey.For("purchases.orders.add-low");
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("purchases.orders.column-product");
    public static readonly ResourceKey ColumnInStock = ResourceKey.For("purchases.orders.column-in-stock");
    /// <summary>
    /// ColumnOrdered passes "column-ordered" and ColumnOrderedQty in the detail section passes
    /// "column-ordered-qty". These are two distinct keys despite the close names.
    /// </summary>
    public static readonly ResourceKey ColumnOrdered = ResourceKey.For("purchases.orders.column-ordered");
    public static readonly ResourceKey ColumnQuantity = ResourceKey.For("purchases.orders.column-quantity");
    public static readonly ResourceKey ColumnUnit = ResourceKey.For("purchases.orders.column-unit");
    public static readonly ResourceKey ColumnCost = ResourceKey.For("purchases.orders.column-cost");
    public static readonly ResourceKey ColumnLineTotal = ResourceKey.For("purchases.orders.column-line-total");
    public static readonly ResourceKey Remove = ResourceKey.For("purchases.orders.remove");
    /// <summary>
    /// RemoveName, QuantityName and CostName follow the same "-name" suffix as SearchName and
    /// ScanName, pairing a visible key with a second string of its own.
    /// </summary>
    public static readonly ResourceKey RemoveName = ResourceKey.For("purchases.orders.remove-name");
    public static readonly ResourceKey QuantityName = ResourceKey.For("purchases.orders.quantity-name");
    public static readonly ResourceKey CostName = ResourceKey.For("purchases.orders.cost-name");
    public static readonly ResourceKey LinesEmpty = ResourceKey.For("purchases.orders.lines-empty");
    /// <summary>
    /// FoundLead and FoundNone share the "found-" start. They are followed by AddLine and
    /// AlreadyOnOrder in the same group.
    /// </summary>
    public static readonly ResourceKey FoundLead = ResourceKey.For("purchases.orders.found-lead");
    public static readonly ResourceKey FoundNone = ResourceKey.For("purchases.orders.found-none");
    public static readonly ResourceKey AddLine = ResourceKey.For("purchases.orders.add-line");
    public static readonly ResourceKey AlreadyOnOrder = ResourceKey.For("purchases.orders.already-on-order");
    public static readonly ResourceKey EntryPickFirst = ResourceKey.For("purchases.orders.entry-pick-first");
    public static readonly ResourceKey LowNone = ResourceKey.For("purchases.orders.low-none");
    public static readonly ResourceKey LowAdded = ResourceKey.For("purchases.orders.low-added");
    public static readonly ResourceKey SupplierFirst = ResourceKey.For("purchases.orders.supplier-first");
    /// <summary>
    /// The three summary keys pass "summary-lines", "summary-pieces" and "summary-total", one
    /// string each.
    /// </summary>
    public static readonly ResourceKey SummaryLines = ResourceKey.For("purchases.orders.summary-lines");
    public static readonly ResourceKey SummaryPieces = ResourceKey.For("purchases.orders.summary-pieces");
    public static readonly ResourceKey SummaryTotal = ResourceKey.For("purchases.orders.summary-total");
    /// <summary>
    /// ApprovalNone, ApprovalNeeded and ApprovalDone form a set of three. ApprovalNeededUnpriced at
    /// the end of the class extends the "approval-needed" string with "-unpriced".
    /// </summary>
    public static readonly ResourceKey ApprovalNone = ResourceKey.For("purchases.orders.approval-none");
    public static readonly ResourceKey ApprovalNeeded = ResourceKey.For("purchases.orders.approval-needed");
    public static readonly ResourceKey ApprovalDone = ResourceKey.For("purchases.orders.approval-done");
    public static readonly ResourceKey Saved = ResourceKey.For("purchases.orders.saved");
    public static readonly ResourceKey Sent = ResourceKey.For("purchases.orders.sent");
    /// <summary>
    /// ApprovalCancelled and ApprovalRefused use "approval-" strings, while Approved passes plain
    /// "approved". The Approve button key earlier passes "approve".
    /// </summary>
    public static readonly ResourceKey ApprovalCancelled = ResourceKey.For("purchases.orders.approval-cancelled");
    public static readonly ResourceKey ApprovalRefused = ResourceKey.For("purchases.orders.approval-refused");
    public static readonly ResourceKey Approved = ResourceKey.For("purchases.orders.approved");

    // The line problems.
    public static readonly ResourceKey ProblemQuantity = ResourceKey.For("purchases.orders.problem-quantity");
    /// <summary>
    /// The five problem keys each pass "problem-" plus a short name: quantity, cost, not-stocked,
    /// unknown-product and unit.
    /// </summary>
    public static readonly ResourceKey ProblemCost = ResourceKey.For("purchases.orders.problem-cost");
    public static readonly ResourceKey ProblemNotStocked = ResourceKey.For("purchases.orders.problem-not-stocked");
    public static readonly ResourceKey ProblemUnknownProduct = ResourceKey.For("purchases.orders.problem-unknown-product");
    public static readonly ResourceKey ProblemUnit = ResourceKey.For("purchases.orders.problem-unit");

    // The verdicts.
    public static readonly ResourceKey VerdictSupplier = ResourceKey.For("purchases.orders.verdict-supplier");
    /// <summary>
    /// The nine verdict keys share the "verdict-" start, ending with VerdictOther's
    /// "verdict-other".
    /// </summary>
    public static readonly ResourceKey VerdictNoLines = ResourceKey.For("purchases.orders.verdict-no-lines");
    public static readonly ResourceKey VerdictExpected = ResourceKey.For("purchases.orders.verdict-expected");
    public static readonly ResourceKey VerdictNumbering = ResourceKey.For("purchases.orders.verdict-numbering");
    public static readonly ResourceKey VerdictWrongStatus = ResourceKey.For("purchases.orders.verdict-wrong-status");
    public static readonly ResourceKey VerdictCreator = ResourceKey.For("purchases.orders.verdict-creator");
    public static readonly ResourceKey VerdictApprover = ResourceKey.For("purchases.orders.verdict-approver");
    public static readonly ResourceKey VerdictHasReceipts = ResourceKey.For("purchases.orders.verdict-has-receipts");
    public static readonly ResourceKey VerdictOther = ResourceKey.For("purchases.orders.verdict-other");

    // The detail.
    public static readonly ResourceKey DetailsHeading = ResourceKey.For("purchases.orders.details-heading");
    public static readonly ResourceKey FactSupplier = ResourceKey.For("purchases.orders.fact-supplier");
    public static readonly ResourceKey FactOrdered = ResourceKey.For("purchases.orders.fact-ordered");
    public static readonly ResourceKey FactExpected = ResourceKey.For("purchases.orders.fact-expected");
    /// <summary>
    /// FactExpectedLate passes "fact-expected-late", a separate string from FactExpected's
    /// "fact-expected".
    /// </summary>
    public static readonly ResourceKey FactExpectedLate = ResourceKey.For("purchases.orders.fact-expected-late");
    public static readonly ResourceKey FactMadeBy = ResourceKey.For("purchases.orders.fact-made-by");
    public static readonly ResourceKey FactApproved = ResourceKey.For("purchases.orders.fact-approved");
    public static readonly ResourceKey FactSent = ResourceKey.For("purchases.orders.fact-sent");
    public static readonly ResourceKey FactShared = ResourceKey.For("purchases.orders.fact-shared");
    public static readonly ResourceKey FactClosed = ResourceKey.For("purchases.orders.fact-closed");
    public static readonly ResourceKey FactCancelled = ResourceKey.For("purchases.orders.fact-cancelled");
    public static readonly ResourceKey FactReason = ResourceKey.For("purchases.orders.fact-reason");
    public static readonly ResourceKey FactNote = ResourceKey.For("purchases.orders.fact-note");
    /// <summary>
    /// FactWhoWhen closes the run of thirteen "fact-" keys that begins with FactSupplier.
    /// </summary>
    public static readonly ResourceKey FactWhoWhen = ResourceKey.For("purchases.orders.fact-who-when");
    public static readonly ResourceKey DeliveriesHeading = ResourceKey.For("purchases.orders.deliveries-heading");
    public static readonly ResourceKey DeliveryLink = ResourceKey.For("purchases.orders.delivery-link");
    /// <summary>
    /// DeliveryLink and DeliveryVoided share the "delivery-" start, under the plural
    /// DeliveriesHeading.
    /// </summary>
    public static readonly ResourceKey DeliveryVoided = ResourceKey.For("purchases.orders.delivery-voided");
    public static readonly ResourceKey ArrivedHeading = ResourceKey.For("purchases.orders.arrived-heading");
    public static readonly ResourceKey ColumnOrderedQty = ResourceKey.For("purchases.orders.column-ordered-qty");
    public static readonly ResourceKey ColumnArrived = ResourceKey.For("purchases.orders.column-arrived");
    public static readonly ResourceKey ColumnStillToCome = ResourceKey.For("purchases.orders.column-still-to-come");
    public static readonly ResourceKey NothingYet = ResourceKey.For("purchases.orders.nothing-yet");
    /// <summary>
    /// The three footer keys pass "footer-ordered", "footer-arrived" and "footer-to-come". The two
    /// footer note keys follow with strings of their own.
    /// </summary>
    public static readonly ResourceKey FooterOrdered = ResourceKey.For("purchases.orders.footer-ordered");
    public static readonly ResourceKey FooterArrived = ResourceKey.For("purchases.orders.footer-arrived");
    public static readonly ResourceKey FooterToCome = ResourceKey.For("purchases.orders.footer-to-come");
    public static readonly ResourceKey FooterNoteOwed = ResourceKey.For("purchases.orders.footer-note-owed");
    public static readonly ResourceKey FooterNoteLite = ResourceKey.For("purchases.orders.footer-note-lite");
    public static readonly ResourceKey ReceiveGoods = ResourceKey.For("purchases.orders.receive-goods");
    public static readonly ResourceKey ReceiveRest = ResourceKey.For("purchases.orders.receive-rest");
    /// <summary>
    /// CloseOrder and CancelOrder pass "close-order" and "cancel-order". These differ from the
    /// dialog strings "close-title" and "cancel-title" further down.
    /// </summary>
    public static readonly ResourceKey CloseOrder = ResourceKey.For("purchases.orders.close-order");
    public static readonly ResourceKey CancelOrder = ResourceKey.For("purchases.orders.cancel-order");
    public static readonly ResourceKey EditOrder = ResourceKey.For("purchases.orders.edit-order");
    /// <summary>
    /// Reopened ends the detail group and sits right after EditOrder.
    /// </summary>
    public static readonly ResourceKey Reopened = ResourceKey.For("purchases.orders.reopened");

    // The close and cancel dialogs.
    public static readonly ResourceKey CloseTitle = ResourceKey.For("purchases.orders.close-title");
    /// <summary>
    /// The close dialog keys parallel the cancel ones: title, question, consequence, keep and
    /// reasons. Close has two reason keys and cancel has three.
    /// </summary>
    public static readonly ResourceKey CloseQuestion = ResourceKey.For("purchases.orders.close-question");
    public static readonly ResourceKey CloseConsequence = ResourceKey.For("purchases.orders.close-consequence");
    public static readonly ResourceKey CloseKeep = ResourceKey.For("purchases.orders.close-keep");
    public static readonly ResourceKey CloseReasonSupplier = ResourceKey.For("purchases.orders.close-reason-supplier");
    public static readonly ResourceKey CloseReasonNotNeeded = ResourceKey.For("purchases.orders.close-reason-not-needed");
    public static readonly ResourceKey CancelTitle = ResourceKey.For("purchases.orders.cancel-title");
    public static readonly ResourceKey CancelQuestion = ResourceKey.For("purchases.orders.cancel-question");
    public static readonly ResourceKey CancelConsequence = ResourceKey.For("purchases.orders.cancel-consequence");
    public static readonly ResourceKey CancelKeep = ResourceKey.For("purchases.orders.cancel-keep");
    public static readonly ResourceKey CancelReasonMistake = ResourceKey.For("purchases.orders.cancel-reason-mistake");
    /// <summary>
    /// CancelReasonSupplier and CloseReasonSupplier pass different strings, as do the two
    /// "reason-not-needed" keys. Editing one dialog's reason leaves the other's unchanged.
    /// </summary>
    public static readonly ResourceKey CancelReasonSupplier = ResourceKey.For("purchases.orders.cancel-reason-supplier");
    public static readonly ResourceKey CancelReasonNotNeeded = ResourceKey.For("purchases.orders.cancel-reason-not-needed");
    /// <summary>
    /// Closed and Cancelled pass "closed" and "cancelled". StatusClosed and StatusCancelled above
    /// pass "status-closed" and "status-cancelled", so the four are independent.
    /// </summary>
    public static readonly ResourceKey Closed = ResourceKey.For("purchases.orders.closed");
    public static readonly ResourceKey Cancelled = ResourceKey.For("purchases.orders.cancelled");

    // Sharing with a supplier.
    public static readonly ResourceKey ShareTitle = ResourceKey.For("purchases.orders.share-title");
    public static readonly ResourceKey ShareTo = ResourceKey.For("purchases.orders.share-to");
    public static readonly ResourceKey ShareToLine = ResourceKey.For("purchases.orders.share-to-line");
    /// <summary>
    /// ShareNoNumber passes "share-no-number", separate from ShareNumber and ShareNumberHint
    /// further down.
    /// </summary>
    public static readonly ResourceKey ShareNoNumber = ResourceKey.For("purchases.orders.share-no-number");
    public static readonly ResourceKey SharePdf = ResourceKey.For("purchases.orders.share-pdf");
    public static readonly ResourceKey ShareNote = ResourceKey.For("purchases.orders.share-note");
    /// <summary>
    /// EditorCancel passes "editor-cancel", although it sits among the share keys. It is a
    /// different string from ShareCancel, CancelKeep and CloseKeep.
    /// </summary>
    public static readonly ResourceKey EditorCancel = ResourceKey.For("purchases.orders.editor-cancel");
    public static readonly ResourceKey ShareCancel = ResourceKey.For("purchases.orders.share-cancel");
    public static readonly ResourceKey SharePrintInstead = ResourceKey.For("purchases.orders.share-print-instead");
    public static readonly ResourceKey ShareOpen = ResourceKey.For("purchases.orders.share-open");
    /// <summary>
    /// KeyEnter follows the same "key-" form as KeyEscape in the header group.
    /// </summary>
    public static readonly ResourceKey KeyEnter = ResourceKey.For("purchases.orders.key-enter");
    public static readonly ResourceKey SharedDone = ResourceKey.For("purchases.orders.shared-done");
    public static readonly ResourceKey SharedNotOpened = ResourceKey.For("purchases.orders.shared-not-opened");
    /// <summary>
    /// FileFailed ends the sharing group, after SharedDone and SharedNotOpened.
    /// </summary>
    public static readonly ResourceKey FileFailed = ResourceKey.For("purchases.orders.file-failed");

    /// <summary>
    /// ShareNumber and ShareNumberHint are set apart by blank lines and use "share-number" and
    /// "share-number-hint".
    /// </summary>
    public static readonly ResourceKey ShareNumber = ResourceKey.For("purchases.orders.share-number");
    public static readonly ResourceKey ShareNumberHint = ResourceKey.For("purchases.orders.share-number-hint");

    /// <summary>
    /// PrintedDone passes "printed-done", distinct from SharedDone's "shared-done". Unsupported
    /// passes the bare "unsupported".
    /// </summary>
    public static readonly ResourceKey PrintedDone = ResourceKey.For("purchases.orders.printed-done");
    public static readonly ResourceKey Unsupported = ResourceKey.For("purchases.orders.unsupported");

    // Costs still to confirm.
    public static readonly ResourceKey CostToConfirm = ResourceKey.For("purchases.orders.cost-to-confirm");
    /// <summary>
    /// TotalExcludes sits beside CostToConfirm in the group for costs still to confirm.
    /// </summary>
    public static readonly ResourceKey TotalExcludes = ResourceKey.For("purchases.orders.total-excludes");
    /// <summary>
    /// These two keys extend the strings of TileWaitingLine and TileDraftsLine with "-excludes".
    /// Each is separate from its shorter base key.
    /// </summary>
    public static readonly ResourceKey TileWaitingLineExcludes = ResourceKey.For("purchases.orders.tile-waiting-line-excludes");
    public static readonly ResourceKey TileDraftsLineExcludes = ResourceKey.For("purchases.orders.tile-drafts-line-excludes");

    // Demand orders.
    public static readonly ResourceKey NewDemand = ResourceKey.For("purchases.orders.new-demand");
    /// <summary>
    /// NewDemand and NewDemandTitle extend the strings of New and NewTitle with "demand", giving
    /// separate keys for demand orders.
    /// </summary>
    public static readonly ResourceKey NewDemandTitle = ResourceKey.For("purchases.orders.new-demand-title");
    public static readonly ResourceKey AddCosts = ResourceKey.For("purchases.orders.add-costs");
    public static readonly ResourceKey DemandSupplierHint = ResourceKey.For("purchases.orders.demand-supplier-hint");
    public static readonly ResourceKey DemandSupplierToSend = ResourceKey.For("purchases.orders.demand-supplier-to-send");
    /// <summary>
    /// NoSupplierYet passes "no-supplier-yet", distinct from the two "demand-supplier-" keys before
    /// it.
    /// </summary>
    public static readonly ResourceKey NoSupplierYet = ResourceKey.For("purchases.orders.no-supplier-yet");
    public static readonly ResourceKey DemandNoPaper = ResourceKey.For("purchases.orders.demand-no-paper");
    public static readonly ResourceKey ChipDemand = ResourceKey.For("purchases.orders.chip-demand");
    /// <summary>
    /// ChipDemand and ChipUnpriced use the "chip-" form of ChipAll rather than the "status-" form.
    /// </summary>
    public static readonly ResourceKey ChipUnpriced = ResourceKey.For("purchases.orders.chip-unpriced");
    /// <summary>
    /// ApprovalNeededUnpriced is the last key in the class. Its string adds "-unpriced" to
    /// ApprovalNeeded's "approval-needed".
    /// </summary>
    public static readonly ResourceKey ApprovalNeededUnpriced = ResourceKey.For("purchases.orders.approval-needed-unpriced");
}
