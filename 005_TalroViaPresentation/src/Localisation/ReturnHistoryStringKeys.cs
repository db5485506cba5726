/*
 * Holds the lookup keys for the owner's returns history as static readonly ResourceKey fields.
 * Each field is built by passing a dotted string under the orders.returns prefix to
 * ResourceKey.For. The static initializer sets every field before any of them is first read, and
 * readonly stops reassignment afterwards. No lookup or formatting happens here. Customer,
 * OriginalSale and Receipt also exist in ReturnFlowStringKeys with different strings, so the class
 * name a caller writes decides which key it gets.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>String keys for the owner's returns history.</summary>
public static class ReturnHistoryStringKeys
{
    // --- the filter bar ---

    public static readonly ResourceKey Customer = ResourceKey.For("orders.returns.customer");
    /// <summary>
    /// The field name and the string are independent. Renaming the field leaves
    /// orders.returns.number as it is, while editing the string changes the key itself.
    /// </summary>
    public static readonly ResourceKey Number = ResourceKey.For("orders.returns.number");
    public static readonly ResourceKey Processor = ResourceKey.For("orders.returns.processor");
    public static readonly ResourceKey Reason = ResourceKey.For("orders.returns.reason");
    public static readonly ResourceKey Outcome = ResourceKey.For("orders.returns.outcome");
    public static readonly ResourceKey Duration = ResourceKey.For("orders.returns.duration");

    /// <summary>
    /// Each Any key is any_ plus the filter's word, for Customer, Processor, Reason and Outcome.
    /// Number and Duration have no Any key.
    /// </summary>
    public static readonly ResourceKey AnyCustomer = ResourceKey.For("orders.returns.any_customer");
    public static readonly ResourceKey AnyProcessor = ResourceKey.For("orders.returns.any_processor");
    public static readonly ResourceKey AnyReason = ResourceKey.For("orders.returns.any_reason");
    public static readonly ResourceKey AnyOutcome = ResourceKey.For("orders.returns.any_outcome");
    public static readonly ResourceKey NumberHint = ResourceKey.For("orders.returns.number_hint");
    public static readonly ResourceKey Clear = ResourceKey.For("orders.returns.clear");

    /// <summary>
    /// Each Search key is search_ plus the plural of its filter's word, for example
    /// orders.returns.search_customers. SearchReceipts and SearchStatuses further down follow the
    /// same pattern.
    /// </summary>
    public static readonly ResourceKey SearchCustomers = ResourceKey.For("orders.returns.search_customers");
    public static readonly ResourceKey SearchProcessors = ResourceKey.For("orders.returns.search_processors");
    public static readonly ResourceKey SearchReasons = ResourceKey.For("orders.returns.search_reasons");
    public static readonly ResourceKey SearchOutcomes = ResourceKey.For("orders.returns.search_outcomes");
    /// <summary>
    /// ListSeparator sits with the Search keys but does not follow their search_ pattern.
    /// </summary>
    public static readonly ResourceKey ListSeparator = ResourceKey.For("orders.returns.list_separator");

    // --- the list ---

    public static readonly ResourceKey ClearAll = ResourceKey.For("orders.returns.clear_all");
    /// <summary>
    /// NoMatches is its own key, orders.returns.no_matches. It is separate from Empty and
    /// EmptyFiltered in the movements group, and none of them aliases another.
    /// </summary>
    public static readonly ResourceKey NoMatches = ResourceKey.For("orders.returns.no_matches");

    /// <summary>The selected return's label.</summary>
    public static readonly ResourceKey Return = ResourceKey.For("orders.returns.return");

    public static readonly ResourceKey Date = ResourceKey.For("orders.returns.date");

    public static readonly ResourceKey OriginalSale = ResourceKey.For("orders.returns.original_sale");

    /// <summary>The caption over the settlement block.</summary>
    public static readonly ResourceKey SettledAs = ResourceKey.For("orders.returns.settled_as");

    /// <summary>
    /// Value, Refund and Exchange use plain one-word strings under orders.returns. They share
    /// nothing with the sales.return_flow.branch keys of the flow class.
    /// </summary>
    public static readonly ResourceKey Value = ResourceKey.For("orders.returns.value");

    public static readonly ResourceKey Refund = ResourceKey.For("orders.returns.refund");

    public static readonly ResourceKey Exchange = ResourceKey.For("orders.returns.exchange");

    /// <summary>
    /// WithoutInvoice is orders.returns.without_invoice. It is a different key from WithoutReceipt
    /// in the receipt filter group, so changing one leaves the other as it is.
    /// </summary>
    public static readonly ResourceKey WithoutInvoice = ResourceKey.For("orders.returns.without_invoice");

    public static readonly ResourceKey WalkIn = ResourceKey.For("orders.returns.walk_in");

    // --- the return's header ---

    public static readonly ResourceKey Back = ResourceKey.For("orders.returns.back");

    // --- the lines returned ---

    public static readonly ResourceKey Item = ResourceKey.For("orders.returns.item");
    /// <summary>
    /// The column keys are declared side by side. Qty keeps its short form in the string too:
    /// orders.returns.qty.
    /// </summary>
    public static readonly ResourceKey Qty = ResourceKey.For("orders.returns.qty");
    public static readonly ResourceKey UnitPrice = ResourceKey.For("orders.returns.unit_price");
    public static readonly ResourceKey Amount = ResourceKey.For("orders.returns.amount");

    /// <summary>The lines' disposition column.</summary>
    public static readonly ResourceKey Stock = ResourceKey.For("orders.returns.stock");

    /// <summary>
    /// Goods, Tax and Total are three separate keys. No key here stands for a combined figure.
    /// </summary>
    public static readonly ResourceKey Goods = ResourceKey.For("orders.returns.goods");

    public static readonly ResourceKey Tax = ResourceKey.For("orders.returns.tax");

    public static readonly ResourceKey Total = ResourceKey.For("orders.returns.total");

    public static readonly ResourceKey Why = ResourceKey.For("orders.returns.why");

    public static readonly ResourceKey Settlement = ResourceKey.For("orders.returns.settlement");

    public static readonly ResourceKey SaleTotal = ResourceKey.For("orders.returns.sale_total");

    /// <summary>The remaining count's fully-returned state.</summary>
    public static readonly ResourceKey AllReturned = ResourceKey.For("orders.returns.all_returned");

    /// <summary>
    /// Remaining and AllReturned are separate keys, and nothing in this class picks between them.
    /// </summary>
    public static readonly ResourceKey Remaining = ResourceKey.For("orders.returns.remaining");

    public static readonly ResourceKey Branch = ResourceKey.For("orders.returns.branch");

    /// <summary>The register the return was taken at.</summary>
    public static readonly ResourceKey Register = ResourceKey.For("orders.returns.register");

    /// <summary>
    /// ApprovedBy and NoApproval are a pair of distinct keys, approved_by and no_approval.
    /// </summary>
    public static readonly ResourceKey ApprovedBy = ResourceKey.For("orders.returns.approved_by");

    public static readonly ResourceKey NoApproval = ResourceKey.For("orders.returns.no_approval");

    // --- the stock dispositions ---

    public static readonly ResourceKey NoStock = ResourceKey.For("orders.returns.no_stock");

    /// <summary>
    /// Sellable, Held and WriteOff follow NoStock under the dispositions heading. WriteOff's string
    /// uses an underscore: orders.returns.write_off.
    /// </summary>
    public static readonly ResourceKey Sellable = ResourceKey.For("orders.returns.sellable");

    public static readonly ResourceKey Held = ResourceKey.For("orders.returns.held");

    public static readonly ResourceKey WriteOff = ResourceKey.For("orders.returns.write_off");

    /// <summary>
    /// Immutable is placed under the dispositions heading. Nothing in the code links it to those
    /// keys beyond that placement.
    /// </summary>
    public static readonly ResourceKey Immutable = ResourceKey.For("orders.returns.immutable");

    /// <summary>The return's print action.</summary>
    public static readonly ResourceKey Reprint = ResourceKey.For("orders.returns.reprint");

    /// <summary>The return's export action.</summary>
    public static readonly ResourceKey Pdf = ResourceKey.For("orders.returns.pdf");

    // --- the totals block ---

    public static readonly ResourceKey Replacement = ResourceKey.For("orders.returns.replacement");

    /// <summary>
    /// ExchangeCredit is exchange_credit. It is a different key from ReplacementValue and
    /// NetDifference in the export group, even though the names are close.
    /// </summary>
    public static readonly ResourceKey ExchangeCredit = ResourceKey.For("orders.returns.exchange_credit");

    /// <summary>
    /// PaidMore and CashBack are declared as a pair with strings paid_more and cash_back.
    /// </summary>
    public static readonly ResourceKey PaidMore = ResourceKey.For("orders.returns.paid_more");
    public static readonly ResourceKey CashBack = ResourceKey.For("orders.returns.cash_back");

    /// <summary>
    /// Account and EvenExchange close the totals group. Both are plain keys with no variants.
    /// </summary>
    public static readonly ResourceKey Account = ResourceKey.For("orders.returns.account");
    public static readonly ResourceKey EvenExchange = ResourceKey.For("orders.returns.even_exchange");

    // --- the movements band ---

    public static readonly ResourceKey Movements = ResourceKey.For("orders.returns.movements");
    /// <summary>
    /// NoMovements, Empty, EmptyFiltered and Caption are grouped under the movements heading. Empty
    /// and EmptyFiltered differ only by the _filtered suffix in their strings.
    /// </summary>
    public static readonly ResourceKey NoMovements = ResourceKey.For("orders.returns.no_movements");
    public static readonly ResourceKey Empty = ResourceKey.For("orders.returns.empty");
    public static readonly ResourceKey EmptyFiltered = ResourceKey.For("orders.returns.empty_filtered");
    public static readonly ResourceKey Caption = ResourceKey.For("orders.returns.caption");

    /// <summary>Shown when the result list is cut short.</summary>
    public static readonly ResourceKey Narrowed = ResourceKey.For("orders.returns.narrowed");

    /// <summary>The return window line.</summary>
    public static readonly ResourceKey Window = ResourceKey.For("orders.returns.window");

    /// <summary>The detail pane's not-found copy.</summary>
    public static readonly ResourceKey NotFound = ResourceKey.For("orders.returns.not_found");

    /// <summary>
    /// Refused has no summary comment. Its string is orders.returns.refused, separate from Failed
    /// below.
    /// </summary>
    public static readonly ResourceKey Refused = ResourceKey.For("orders.returns.refused");

    /// <summary>The failed state.</summary>
    public static readonly ResourceKey Failed = ResourceKey.For("orders.returns.failed");

    /// <summary>The list's own loading caption.</summary>
    public static readonly ResourceKey Loading = ResourceKey.For("orders.returns.loading");

    /// <summary>
    /// Cancel here is orders.returns.cancel. ReturnVoidStringKeys has its own Cancel under
    /// orders.returns.void.cancel, so the two fields name different keys.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("orders.returns.cancel");

    /// <summary>
    /// Retry is orders.returns.retry and has no counterpart in the void class.
    /// </summary>
    public static readonly ResourceKey Retry = ResourceKey.For("orders.returns.retry");

    // --- the export ---

    public static readonly ResourceKey ExportTitle = ResourceKey.For("orders.returns.export_title");
    /// <summary>
    /// ExportChanged and ExportLimit share the export_ prefix with ExportTitle. ExportDone at the
    /// end of the group uses it too.
    /// </summary>
    public static readonly ResourceKey ExportChanged = ResourceKey.For("orders.returns.export_changed");
    public static readonly ResourceKey ExportLimit = ResourceKey.For("orders.returns.export_limit");
    /// <summary>
    /// OriginalUnavailable and OriginalNone are two keys under the export heading. Neither shares a
    /// string with OriginalSale.
    /// </summary>
    public static readonly ResourceKey OriginalUnavailable = ResourceKey.For("orders.returns.original_unavailable");
    public static readonly ResourceKey OriginalNone = ResourceKey.For("orders.returns.original_none");
    public static readonly ResourceKey StockEntry = ResourceKey.For("orders.returns.stock_entry");
    public static readonly ResourceKey Unknown = ResourceKey.For("orders.returns.unknown");
    public static readonly ResourceKey ReplacementValue = ResourceKey.For("orders.returns.replacement_value");
    /// <summary>
    /// NetDifference is net_difference. It is a plain key like the rest, with no derived value
    /// behind it here.
    /// </summary>
    public static readonly ResourceKey NetDifference = ResourceKey.For("orders.returns.net_difference");
    public static readonly ResourceKey ExportDone = ResourceKey.For("orders.returns.export_done");
    /// <summary>
    /// SaveAnyway closes the export group, with string orders.returns.save_anyway.
    /// </summary>
    public static readonly ResourceKey SaveAnyway = ResourceKey.For("orders.returns.save_anyway");

    // --- the receipt/status filters ---

    public static readonly ResourceKey Receipt = ResourceKey.For("orders.returns.receipt");

    // --- receipt chip + filter ---

    public static readonly ResourceKey AnyReceipt = ResourceKey.For("orders.returns.any_receipt");
    /// <summary>
    /// SearchReceipts follows the search_ plus plural pattern. WithReceipt and WithoutReceipt
    /// differ only by the without_ prefix in their strings.
    /// </summary>
    public static readonly ResourceKey SearchReceipts = ResourceKey.For("orders.returns.search_receipts");
    public static readonly ResourceKey WithReceipt = ResourceKey.For("orders.returns.with_receipt");
    public static readonly ResourceKey WithoutReceipt = ResourceKey.For("orders.returns.without_receipt");

    // --- return status chips + filter (standing / replaced / voided) ---

    public static readonly ResourceKey Status = ResourceKey.For("orders.returns.status");
    /// <summary>
    /// AnyStatus and SearchStatuses repeat the Any and Search patterns of the filter bar for the
    /// status filter.
    /// </summary>
    public static readonly ResourceKey AnyStatus = ResourceKey.For("orders.returns.any_status");
    public static readonly ResourceKey SearchStatuses = ResourceKey.For("orders.returns.search_statuses");
    /// <summary>
    /// The three status values each use status_ plus a word: standing, replaced and voided.
    /// </summary>
    public static readonly ResourceKey StatusStanding = ResourceKey.For("orders.returns.status_standing");
    public static readonly ResourceKey StatusReplaced = ResourceKey.For("orders.returns.status_replaced");
    public static readonly ResourceKey StatusVoided = ResourceKey.For("orders.returns.status_voided");
}
