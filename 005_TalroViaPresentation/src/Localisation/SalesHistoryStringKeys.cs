/*
 * Holds the sales-history screen's resource keys as static read-only fields. Each field is built
 * once, when the class is first initialised, by passing a dotted key string to ResourceKey.For.
 * The strings group by their second segment: filter, total, summary, column, customer, status,
 * empty, refused, load, detail, correct, void, reprint, invoice and export. A few, such as
 * clear_all, count and narrowed, sit directly under the sales-history prefix. No field reads
 * another, so the textual order in which C# runs these initialisers does not affect their values.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>The sales-history screen's keys: its filters, listing, sale detail, corrections, voids, reprints and export.</summary>
public static class SalesHistoryStringKeys
{
    /// <summary>
    /// The filter captions sit under sales-history.filter, and the any/all, search and empty keys
    /// further down extend these same paths by one segment, so filter.customer becomes
    /// filter.customer.any and filter.customer.search.
    /// </summary>
    public static readonly ResourceKey FilterCustomer = ResourceKey.For("sales-history.filter.customer");
    public static readonly ResourceKey FilterProduct = ResourceKey.For("sales-history.filter.product");
    public static readonly ResourceKey FilterServedBy = ResourceKey.For("sales-history.filter.served_by");
    public static readonly ResourceKey FilterBranch = ResourceKey.For("sales-history.filter.branch");
    public static readonly ResourceKey FilterDuration = ResourceKey.For("sales-history.filter.duration");
    public static readonly ResourceKey FilterTotal = ResourceKey.For("sales-history.filter.total");
    /// <summary>
    /// The customer, product and served-by keys end in .any while the branch key ends in .all, so
    /// the suffix differs across these four.
    /// </summary>
    public static readonly ResourceKey AnyCustomer = ResourceKey.For("sales-history.filter.customer.any");
    public static readonly ResourceKey AnyProduct = ResourceKey.For("sales-history.filter.product.any");
    public static readonly ResourceKey AnyStaff = ResourceKey.For("sales-history.filter.served_by.any");
    public static readonly ResourceKey AllBranches = ResourceKey.For("sales-history.filter.branch.all");
    /// <summary>
    /// The field name and the key's last segment differ here: NoMatchingPeople carries
    /// filter.no_results, so searching the strings for the field name will not find it.
    /// </summary>
    public static readonly ResourceKey NoMatchingPeople = ResourceKey.For("sales-history.filter.no_results");
    public static readonly ResourceKey CustomerSearch = ResourceKey.For("sales-history.filter.customer.search");
    public static readonly ResourceKey StaffSearch = ResourceKey.For("sales-history.filter.served_by.search");
    public static readonly ResourceKey ProductSearch = ResourceKey.For("sales-history.filter.product.search");

    /// <summary>
    /// The invoice filter's three keys share the filter.invoice path, with search and clear as
    /// children, in the same shape as the people filters' search keys.
    /// </summary>
    public static readonly ResourceKey FilterInvoice = ResourceKey.For("sales-history.filter.invoice");
    public static readonly ResourceKey InvoiceSearch = ResourceKey.For("sales-history.filter.invoice.search");
    public static readonly ResourceKey InvoiceClear = ResourceKey.For("sales-history.filter.invoice.clear");
    public static readonly ResourceKey ProductEmpty = ResourceKey.For("sales-history.filter.product.empty");
    /// <summary>
    /// Though it is declared among the filter keys, this one lives under sales-history.summary,
    /// beside SummaryItem and the SummaryTotal keys further down.
    /// </summary>
    public static readonly ResourceKey SummaryListSeparator = ResourceKey.For("sales-history.summary.list_separator");
    /// <summary>
    /// The total operators come in pairs: each of op.min, op.max and op.between has a sibling
    /// ending in .symbol, marked in the field names by a Symbol suffix, and AtLeast maps to min and
    /// AtMost to max rather than to matching words.
    /// </summary>
    public static readonly ResourceKey OperatorAtLeastSymbol = ResourceKey.For("sales-history.total.op.min.symbol");
    public static readonly ResourceKey OperatorAtLeast = ResourceKey.For("sales-history.total.op.min");
    public static readonly ResourceKey OperatorAtMostSymbol = ResourceKey.For("sales-history.total.op.max.symbol");
    public static readonly ResourceKey OperatorAtMost = ResourceKey.For("sales-history.total.op.max");
    public static readonly ResourceKey OperatorBetweenSymbol = ResourceKey.For("sales-history.total.op.between.symbol");
    public static readonly ResourceKey OperatorBetween = ResourceKey.For("sales-history.total.op.between");
    // The neutral amount hint, and the caption the two-amount range wears so its fields read apart.
    public static readonly ResourceKey AmountPlaceholder = ResourceKey.For("sales-history.total.amount");
    /// <summary>
    /// AmountFrom and AmountTo carry total.from and total.to, so they share the total path with
    /// AmountPlaceholder and the operator keys.
    /// </summary>
    public static readonly ResourceKey AmountFrom = ResourceKey.For("sales-history.total.from");
    public static readonly ResourceKey AmountTo = ResourceKey.For("sales-history.total.to");
    /// <summary>
    /// ClearAll and ClearFilter sit directly under the sales-history prefix rather than under
    /// filter, as CountCaption does with sales-history.count.
    /// </summary>
    public static readonly ResourceKey ClearAll = ResourceKey.For("sales-history.clear_all");
    public static readonly ResourceKey ClearFilter = ResourceKey.For("sales-history.clear_filter");
    public static readonly ResourceKey CountCaption = ResourceKey.For("sales-history.count");
    /// <summary>
    /// The eight column keys share sales-history.column, and served_by is spelled with an
    /// underscore here as in the filter and detail keys.
    /// </summary>
    public static readonly ResourceKey ColumnReceipt = ResourceKey.For("sales-history.column.receipt");
    public static readonly ResourceKey ColumnDate = ResourceKey.For("sales-history.column.date");
    public static readonly ResourceKey ColumnCustomer = ResourceKey.For("sales-history.column.customer");
    public static readonly ResourceKey ColumnPayment = ResourceKey.For("sales-history.column.payment");
    public static readonly ResourceKey ColumnServedBy = ResourceKey.For("sales-history.column.served_by");
    public static readonly ResourceKey ColumnItems = ResourceKey.For("sales-history.column.items");
    public static readonly ResourceKey ColumnTotal = ResourceKey.For("sales-history.column.total");
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("sales-history.column.status");
    /// <summary>
    /// WalkIn lives under sales-history.customer, a path distinct from both filter.customer and
    /// column.customer.
    /// </summary>
    public static readonly ResourceKey WalkIn = ResourceKey.For("sales-history.customer.walk_in");
    /// <summary>
    /// Of the five status keys, the field PartlyRefunded carries the shorter segment part_refunded.
    /// </summary>
    public static readonly ResourceKey StatusPaid = ResourceKey.For("sales-history.status.paid");
    public static readonly ResourceKey StatusOnCredit = ResourceKey.For("sales-history.status.on_credit");
    public static readonly ResourceKey StatusPartlyRefunded = ResourceKey.For("sales-history.status.part_refunded");
    public static readonly ResourceKey StatusRefunded = ResourceKey.For("sales-history.status.refunded");
    public static readonly ResourceKey StatusVoided = ResourceKey.For("sales-history.status.voided");
    public static readonly ResourceKey EmptyNone = ResourceKey.For("sales-history.empty.none");
    public static readonly ResourceKey EmptyFiltered = ResourceKey.For("sales-history.empty.filtered");
    public static readonly ResourceKey SummaryItem = ResourceKey.For("sales-history.summary.item");
    /// <summary>
    /// These three keys repeat the min, max and between segments of the operator keys above, but
    /// under summary.total rather than total.op.
    /// </summary>
    public static readonly ResourceKey SummaryTotalMin = ResourceKey.For("sales-history.summary.total.min");
    public static readonly ResourceKey SummaryTotalMax = ResourceKey.For("sales-history.summary.total.max");
    public static readonly ResourceKey SummaryTotalBetween = ResourceKey.For("sales-history.summary.total.between");
    /// <summary>
    /// Narrowed and WindowNote sit near the top of the sales-history path, while the two refusal
    /// keys share refused and differ only in their last segments, view and locked.
    /// </summary>
    public static readonly ResourceKey Narrowed = ResourceKey.For("sales-history.narrowed");
    public static readonly ResourceKey WindowNote = ResourceKey.For("sales-history.window.note");
    public static readonly ResourceKey RefusedView = ResourceKey.For("sales-history.refused.view");
    public static readonly ResourceKey RefusedLocked = ResourceKey.For("sales-history.refused.locked");
    public static readonly ResourceKey LoadFailed = ResourceKey.For("sales-history.load.failed");
    /// <summary>
    /// From here to ImmutableNote every key is under sales-history.detail, though the field names
    /// vary in prefix: Id, Line, Summary, Heading and Note forms, and bare names such as Tendered
    /// and Reprint.
    /// </summary>
    public static readonly ResourceKey BackToResults = ResourceKey.For("sales-history.detail.back");
    public static readonly ResourceKey IdDate = ResourceKey.For("sales-history.detail.date");
    public static readonly ResourceKey IdItems = ResourceKey.For("sales-history.detail.items");
    public static readonly ResourceKey IdBranch = ResourceKey.For("sales-history.detail.branch");
    public static readonly ResourceKey IdRegister = ResourceKey.For("sales-history.detail.register");
    public static readonly ResourceKey IdServedBy = ResourceKey.For("sales-history.detail.served_by");
    public static readonly ResourceKey IdCustomer = ResourceKey.For("sales-history.detail.customer");
    /// <summary>
    /// The line keys nest one level deeper, under detail.line, and LineQuantity's segment is the
    /// short form qty.
    /// </summary>
    public static readonly ResourceKey LineItem = ResourceKey.For("sales-history.detail.line.item");
    public static readonly ResourceKey LineQuantity = ResourceKey.For("sales-history.detail.line.qty");
    public static readonly ResourceKey LineUnitPrice = ResourceKey.For("sales-history.detail.line.unit_price");
    public static readonly ResourceKey LineAmount = ResourceKey.For("sales-history.detail.line.amount");
    /// <summary>
    /// Unlike SummaryItem and the SummaryTotal keys, which live under sales-history.summary, these
    /// Summary fields carry detail paths such as detail.subtotal and detail.total, so a field's
    /// Summary prefix does not show which path it uses.
    /// </summary>
    public static readonly ResourceKey SummarySubtotal = ResourceKey.For("sales-history.detail.subtotal");
    public static readonly ResourceKey SummaryDiscount = ResourceKey.For("sales-history.detail.discount");
    public static readonly ResourceKey SummaryTax = ResourceKey.For("sales-history.detail.tax");
    public static readonly ResourceKey SummaryCharges = ResourceKey.For("sales-history.detail.charges");
    public static readonly ResourceKey SummaryRoundOff = ResourceKey.For("sales-history.detail.round_off");
    public static readonly ResourceKey SummaryTotal = ResourceKey.For("sales-history.detail.total");
    public static readonly ResourceKey PaymentHeading = ResourceKey.For("sales-history.detail.payment");
    public static readonly ResourceKey Tendered = ResourceKey.For("sales-history.detail.tendered");
    public static readonly ResourceKey ReceiptHeading = ResourceKey.For("sales-history.detail.receipt");
    public static readonly ResourceKey ReceiptNote = ResourceKey.For("sales-history.detail.receipt.note");

    /// <summary>
    /// Reprint and OpenInvoice carry detail.reprint and detail.invoice; the keys further down that
    /// share these words live under sales-history.reprint and sales-history.invoice instead.
    /// </summary>
    public static readonly ResourceKey Reprint = ResourceKey.For("sales-history.detail.reprint");
    public static readonly ResourceKey OpenInvoice = ResourceKey.For("sales-history.detail.invoice");
    public static readonly ResourceKey ImmutableNote = ResourceKey.For("sales-history.detail.immutable");

    /// <summary>
    /// Eleven of these last segments recur in the void group below: label, note, reason_label,
    /// confirm, cancel, denied, failed, reason_required, already_voided, has_returns and
    /// is_exchange. Cart_not_empty, unknown_sale, used_store_credit, session_closed, not_reopenable
    /// and banner have no void counterpart.
    /// </summary>
    public static readonly ResourceKey CorrectLabel = ResourceKey.For("sales-history.correct.label");
    public static readonly ResourceKey CorrectNote = ResourceKey.For("sales-history.correct.note");
    public static readonly ResourceKey CorrectReasonLabel = ResourceKey.For("sales-history.correct.reason_label");
    public static readonly ResourceKey CorrectConfirm = ResourceKey.For("sales-history.correct.confirm");
    public static readonly ResourceKey CorrectCancel = ResourceKey.For("sales-history.correct.cancel");
    public static readonly ResourceKey CorrectDenied = ResourceKey.For("sales-history.correct.denied");
    public static readonly ResourceKey CorrectCartNotEmpty = ResourceKey.For("sales-history.correct.cart_not_empty");
    public static readonly ResourceKey CorrectFailed = ResourceKey.For("sales-history.correct.failed");
    public static readonly ResourceKey CorrectReasonRequired = ResourceKey.For("sales-history.correct.reason_required");
    public static readonly ResourceKey CorrectUnknownSale = ResourceKey.For("sales-history.correct.unknown_sale");
    public static readonly ResourceKey CorrectAlreadyVoided = ResourceKey.For("sales-history.correct.already_voided");
    public static readonly ResourceKey CorrectHasReturns = ResourceKey.For("sales-history.correct.has_returns");
    public static readonly ResourceKey CorrectIsExchange = ResourceKey.For("sales-history.correct.is_exchange");
    public static readonly ResourceKey CorrectUsedStoreCredit = ResourceKey.For("sales-history.correct.used_store_credit");
    public static readonly ResourceKey CorrectSessionClosed = ResourceKey.For("sales-history.correct.session_closed");
    public static readonly ResourceKey CorrectNotReopenable = ResourceKey.For("sales-history.correct.not_reopenable");
    public static readonly ResourceKey CorrectBanner = ResourceKey.For("sales-history.correct.banner");

    /// <summary>
    /// Of the void keys, only done, no_session and left_credit have no counterpart among the
    /// correction keys; the other eleven reuse the correction segments under sales-history.void.
    /// </summary>
    public static readonly ResourceKey VoidLabel = ResourceKey.For("sales-history.void.label");
    public static readonly ResourceKey VoidNote = ResourceKey.For("sales-history.void.note");
    public static readonly ResourceKey VoidReasonLabel = ResourceKey.For("sales-history.void.reason_label");
    public static readonly ResourceKey VoidConfirm = ResourceKey.For("sales-history.void.confirm");
    public static readonly ResourceKey VoidCancel = ResourceKey.For("sales-history.void.cancel");
    public static readonly ResourceKey VoidDone = ResourceKey.For("sales-history.void.done");
    public static readonly ResourceKey VoidDenied = ResourceKey.For("sales-history.void.denied");
    public static readonly ResourceKey VoidFailed = ResourceKey.For("sales-history.void.failed");
    public static readonly ResourceKey VoidReasonRequired = ResourceKey.For("sales-history.void.reason_required");
    public static readonly ResourceKey VoidAlreadyVoided = ResourceKey.For("sales-history.void.already_voided");
    public static readonly ResourceKey VoidHasReturns = ResourceKey.For("sales-history.void.has_returns");
    public static readonly ResourceKey VoidIsExchange = ResourceKey.For("sales-history.void.is_exchange");
    public static readonly ResourceKey VoidNoSession = ResourceKey.For("sales-history.void.no_session");
    public static readonly ResourceKey VoidLeftCredit = ResourceKey.For("sales-history.void.left_credit");

    /// <summary>
    /// The reprint keys live at sales-history.reprint, apart from detail.reprint above, so they are
    /// separate entries despite the shared word.
    /// </summary>
    public static readonly ResourceKey ReprintSent = ResourceKey.For("sales-history.reprint.sent");
    public static readonly ResourceKey ReprintNoPrinter = ResourceKey.For("sales-history.reprint.no_printer");
    public static readonly ResourceKey ReprintRefused = ResourceKey.For("sales-history.reprint.refused");
    public static readonly ResourceKey ReprintNeedsApproval = ResourceKey.For("sales-history.reprint.needs_approval");
    public static readonly ResourceKey ReprintFailed = ResourceKey.For("sales-history.reprint.failed");

    public static readonly ResourceKey InvoiceOpened = ResourceKey.For("sales-history.invoice.opened");
    public static readonly ResourceKey InvoiceFailed = ResourceKey.For("sales-history.invoice.failed");

    /// <summary>
    /// NotFound carries a sales-history.detail path even though it is declared after the reprint
    /// and invoice groups, so its place in the class does not show its path.
    /// </summary>
    public static readonly ResourceKey NotFound = ResourceKey.For("sales-history.detail.not_found");

    /// <summary>
    /// All nine export keys share sales-history.export; ExportFilters and ExportNoFilters differ
    /// only by the no_ prefix on their last segment.
    /// </summary>
    public static readonly ResourceKey ExportTitle = ResourceKey.For("sales-history.export.title");
    public static readonly ResourceKey ExportFilters = ResourceKey.For("sales-history.export.filters");
    public static readonly ResourceKey ExportNoFilters = ResourceKey.For("sales-history.export.no_filters");
    public static readonly ResourceKey ExportDone = ResourceKey.For("sales-history.export.done");
    public static readonly ResourceKey ExportUnrepresentable = ResourceKey.For("sales-history.export.unrepresentable");
    public static readonly ResourceKey ExportSaveAnyway = ResourceKey.For("sales-history.export.save_anyway");
    public static readonly ResourceKey ExportCancel = ResourceKey.For("sales-history.export.cancel");
    public static readonly ResourceKey ExportRefused = ResourceKey.For("sales-history.export.refused");
    public static readonly ResourceKey ExportFileFailed = ResourceKey.For("sales-history.export.file_failed");
}
