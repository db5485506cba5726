/*
 * Holds the Returns screen's resource keys as static read-only fields, each built once by
 * ResourceKey.For from a string under sales.returns. Grouping segments are split by dots, as in
 * sales.returns.mode.number. Multi-word segments use hyphens, as in day-not-understood or
 * to-khata, where the sales-history and other-item keys use underscores. The groups run from
 * search modes and their hints, through scan and match keys, line and refund wording, to the
 * no-invoice keys and the voided and returned states at the end.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>The Returns screen's strings: finding the sale, choosing lines, the refund, and the refusals it can meet.</summary>
public static class SalesReturnStringKeys
{
    public static readonly ResourceKey Heading = ResourceKey.For("sales.returns.heading");
    public static readonly ResourceKey FindAction = ResourceKey.For("sales.returns.find.action");
    /// <summary>
    /// ModeLabel sits beside the four mode keys. Each of number, customer, day and product also has
    /// a hint key with the same last segment under sales.returns.hint.
    /// </summary>
    public static readonly ResourceKey ModeLabel = ResourceKey.For("sales.returns.mode.label");
    public static readonly ResourceKey ModeNumber = ResourceKey.For("sales.returns.mode.number");
    public static readonly ResourceKey ModeCustomer = ResourceKey.For("sales.returns.mode.customer");
    public static readonly ResourceKey ModeDay = ResourceKey.For("sales.returns.mode.day");
    public static readonly ResourceKey ModeProduct = ResourceKey.For("sales.returns.mode.product");
    public static readonly ResourceKey HintNumber = ResourceKey.For("sales.returns.hint.number");
    public static readonly ResourceKey HintCustomer = ResourceKey.For("sales.returns.hint.customer");
    public static readonly ResourceKey HintDay = ResourceKey.For("sales.returns.hint.day");
    public static readonly ResourceKey HintProduct = ResourceKey.For("sales.returns.hint.product");

    public static readonly ResourceKey DayNotUnderstood = ResourceKey.For("sales.returns.day-not-understood");

    /// <summary>
    /// The three scan keys nest under sales.returns.scan, while OutsideHistoryWindow and NoMatches
    /// sit one level up.
    /// </summary>
    public static readonly ResourceKey ScanMalformed = ResourceKey.For("sales.returns.scan.malformed");
    public static readonly ResourceKey ScanOtherBusiness = ResourceKey.For("sales.returns.scan.other-business");
    public static readonly ResourceKey ScanNotVerified = ResourceKey.For("sales.returns.scan.not-verified");
    public static readonly ResourceKey OutsideHistoryWindow = ResourceKey.For("sales.returns.outside-history-window");
    public static readonly ResourceKey NoMatches = ResourceKey.For("sales.returns.no-matches");

    public static readonly ResourceKey NarrowedToOwn = ResourceKey.For("sales.returns.narrowed-to-own");

    /// <summary>
    /// MatchSummary is the only key under match. SaleSummary and SalePaidWith share sale, and the
    /// two line keys share line, with remaining and chosen as their segments.
    /// </summary>
    public static readonly ResourceKey MatchSummary = ResourceKey.For("sales.returns.match.summary");
    public static readonly ResourceKey SaleSummary = ResourceKey.For("sales.returns.sale.summary");
    public static readonly ResourceKey SalePaidWith = ResourceKey.For("sales.returns.sale.paid-with");
    public static readonly ResourceKey LineRemaining = ResourceKey.For("sales.returns.line.remaining");
    public static readonly ResourceKey LineChosen = ResourceKey.For("sales.returns.line.chosen");
    public static readonly ResourceKey ReasonLabel = ResourceKey.For("sales.returns.reason.label");

    /// <summary>
    /// The refund keys share sales.returns.refund; RefundToKhata carries to-khata and
    /// RefundByMethod carries by-method, the hyphenated form this class uses for multi-word
    /// segments.
    /// </summary>
    public static readonly ResourceKey RefundLabel = ResourceKey.For("sales.returns.refund.label");
    public static readonly ResourceKey RefundOriginal = ResourceKey.For("sales.returns.refund.original");
    public static readonly ResourceKey RefundCash = ResourceKey.For("sales.returns.refund.cash");
    public static readonly ResourceKey RefundTotal = ResourceKey.For("sales.returns.refund.total");
    public static readonly ResourceKey RefundToKhata = ResourceKey.For("sales.returns.refund.to-khata");
    public static readonly ResourceKey RefundByMethod = ResourceKey.For("sales.returns.refund.by-method");
    public static readonly ResourceKey RefundShortfall = ResourceKey.For("sales.returns.refund.shortfall");
    /// <summary>
    /// Like FindAction above, these four keys each end in .action under their own segment (take,
    /// void, reprint and close), giving paths such as sales.returns.take.action rather than one
    /// shared action group.
    /// </summary>
    public static readonly ResourceKey TakeAction = ResourceKey.For("sales.returns.take.action");
    public static readonly ResourceKey VoidAction = ResourceKey.For("sales.returns.void.action");
    public static readonly ResourceKey ReprintAction = ResourceKey.For("sales.returns.reprint.action");
    public static readonly ResourceKey CloseAction = ResourceKey.For("sales.returns.close.action");
    public static readonly ResourceKey StockNotice = ResourceKey.For("sales.returns.stock-notice");
    /// <summary>
    /// From StockNotice through UnknownProduct the keys sit directly under sales.returns with
    /// hyphenated names. RefundNotPermitted and RefundNeedsApproval therefore use
    /// refund-not-permitted and refund-needs-approval, not the refund group's dotted path.
    /// </summary>
    public static readonly ResourceKey Recorded = ResourceKey.For("sales.returns.recorded");
    public static readonly ResourceKey NothingSelected = ResourceKey.For("sales.returns.nothing-selected");
    public static readonly ResourceKey ExceedsRemaining = ResourceKey.For("sales.returns.exceeds-remaining");
    public static readonly ResourceKey ReasonRequired = ResourceKey.For("sales.returns.reason-required");
    public static readonly ResourceKey SaleVoided = ResourceKey.For("sales.returns.sale-voided");
    public static readonly ResourceKey DrawerCannotCover = ResourceKey.For("sales.returns.drawer-cannot-cover");
    public static readonly ResourceKey NoOpenSession = ResourceKey.For("sales.returns.no-open-session");
    public static readonly ResourceKey RefundNotPermitted = ResourceKey.For("sales.returns.refund-not-permitted");
    public static readonly ResourceKey RefundNeedsApproval = ResourceKey.For("sales.returns.refund-needs-approval");
    public static readonly ResourceKey UnknownSale = ResourceKey.For("sales.returns.unknown-sale");
    public static readonly ResourceKey UnknownProduct = ResourceKey.For("sales.returns.unknown-product");

    // The return without an invoice, priced by hand.
    public static readonly ResourceKey NoInvoiceAction = ResourceKey.For("sales.returns.no-invoice.action");
    /// <summary>
    /// NoInvoiceAction ends in action and NoInvoiceBackAction ends in back. The other no-invoice
    /// keys end in the word after NoInvoice in their field names: heading, product, quantity, price
    /// and take.
    /// </summary>
    public static readonly ResourceKey NoInvoiceBackAction = ResourceKey.For("sales.returns.no-invoice.back");
    public static readonly ResourceKey NoInvoiceHeading = ResourceKey.For("sales.returns.no-invoice.heading");
    public static readonly ResourceKey NoInvoiceProductLabel = ResourceKey.For("sales.returns.no-invoice.product");
    public static readonly ResourceKey NoInvoiceQuantityLabel = ResourceKey.For("sales.returns.no-invoice.quantity");
    public static readonly ResourceKey NoInvoicePriceLabel = ResourceKey.For("sales.returns.no-invoice.price");
    public static readonly ResourceKey NoInvoiceTakeAction = ResourceKey.For("sales.returns.no-invoice.take");

    public static readonly ResourceKey CostUnknown = ResourceKey.For("sales.returns.cost-unknown");

    /// <summary>
    /// PriceNotStated, SerialNeedsBuyback and ReasonNotConfigured sit directly under sales.returns,
    /// as do CostUnknown above and NotPermitted below, each as one hyphenated segment.
    /// </summary>
    public static readonly ResourceKey PriceNotStated = ResourceKey.For("sales.returns.price-not-stated");
    public static readonly ResourceKey SerialNeedsBuyback = ResourceKey.For("sales.returns.serial-needs-buyback");
    public static readonly ResourceKey ReasonNotConfigured = ResourceKey.For("sales.returns.reason-not-configured");

    public static readonly ResourceKey NotPermitted = ResourceKey.For("sales.returns.not-permitted");

    /// <summary>
    /// Voided and AlreadyVoided carry voided and already-voided, and neither matches SaleVoided's
    /// sale-voided, so this class holds three distinct strings containing that word.
    /// </summary>
    public static readonly ResourceKey Voided = ResourceKey.For("sales.returns.voided");
    public static readonly ResourceKey AlreadyVoided = ResourceKey.For("sales.returns.already-voided");
    public static readonly ResourceKey PartlyReturned = ResourceKey.For("sales.returns.partly-returned");
}
