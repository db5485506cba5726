namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The customer-facing display family. Names
/// for the lines and paths the checkout screen enumerates — the customer screen's
/// structural view. The showpiece's arrival is a motion, not a string.
/// </summary>
public static class CustomerDisplayStringKeys
{
    /// <summary>
    /// Title of the separate window that shows the customer display.
    /// </summary>
    public static readonly ResourceKey WindowTitle = ResourceKey.For("customer_display.window_title");

    /// <summary>The label ahead of the total's discount line — totals only, never
    /// a line's own Discount column.</summary>
    public static readonly ResourceKey Discount = ResourceKey.For("customer_display.totals.discount");

    /// <summary>The summary's overflow beat — "+ 2 more items" when the code's
    /// visible window is shorter than the sale. Counted, never silently cut.
    /// </summary>
    public static readonly ResourceKey MoreItems = ResourceKey.For("customer_display.more_items");

    /// <summary>The confirmation beat firing on a line's first arrival.
    /// One Hindi tab between the customer and the
    /// cashier — the rule crosses the window boundary.</summary>
    public static readonly ResourceKey JustAdded = ResourceKey.For("customer_display.just_added");

    public static readonly ResourceKey YourItems = ResourceKey.For("customer_display.your_items");

    /// <summary>
    /// Count of items in the sale, different from the MoreItems overflow text.
    /// </summary>
    public static readonly ResourceKey ItemsCount = ResourceKey.For("customer_display.items_count");

    // The full-mirror line
    // strip's column captions, fixed words in the customer's two tongues rather
    // than the operator's paths; and the line block's paragraph voice.

    public static readonly ResourceKey TaxIncluded = ResourceKey.For("customer_display.totals.tax_included");
    /// <summary>
    /// Notes on the totals block: round-off, selling below MRP, and the amount the customer saved.
    /// </summary>
    public static readonly ResourceKey RoundOff = ResourceKey.For("customer_display.totals.round_off");
    public static readonly ResourceKey BelowMrp = ResourceKey.For("customer_display.totals.below_mrp");
    public static readonly ResourceKey Saved = ResourceKey.For("customer_display.saved");

    /// <summary>A line's own discount caption, with its basis in brackets:
    /// "Discount (5%)" / "छूट (5%)" — the column's money rendered beside what it
    /// is a share of (a cashier request). The door's existing voice for the same fact:
    /// "Discount (5%)" at the mode strip.</summary>
    public static readonly ResourceKey DiscountLine = ResourceKey.For("customer_display.discount_line");

    /// <summary>
    /// Column captions for the line strip in the full-mirror view.
    /// </summary>
    public static readonly ResourceKey ColNumber = ResourceKey.For("customer_display.col.number");
    public static readonly ResourceKey ColItem = ResourceKey.For("customer_display.col.item");
    public static readonly ResourceKey ColQuantity = ResourceKey.For("customer_display.col.quantity");
    public static readonly ResourceKey ColQuantityPrice = ResourceKey.For("customer_display.col.quantity_price");
    public static readonly ResourceKey ColDiscount = ResourceKey.For("customer_display.col.discount");
    public static readonly ResourceKey ColTax = ResourceKey.For("customer_display.col.tax");
    public static readonly ResourceKey ColAmount = ResourceKey.For("customer_display.col.amount");

    /// <summary>The zoom's arithmetic band, the backend's canonical vocabulary:
    /// "2 × ₹40.00" and
    /// "Rate: ₹40.00 / प्रति नग".</summary>
    public static readonly ResourceKey QuantityPrice = ResourceKey.For("customer_display.quantity_price");
    /// <summary>
    /// QuantityTimes and Rate are the two halves of the arithmetic band shown in the examples
    /// above.
    /// </summary>
    public static readonly ResourceKey QuantityTimes = ResourceKey.For("customer_display.quantity_times");
    public static readonly ResourceKey Rate = ResourceKey.For("customer_display.rate");

    // Screen 3's two states: the owed
    // line whose label is the thing, and the change that is the payment's gift.
    public static readonly ResourceKey BalanceDue = ResourceKey.For("customer_display.balance_due");
    /// <summary>
    /// Labels on the payment screen: what is still owed, the change to give back, and the payment
    /// in progress.
    /// </summary>
    public static readonly ResourceKey ChangeDue = ResourceKey.For("customer_display.change_due");
    public static readonly ResourceKey PayingNow = ResourceKey.For("customer_display.paying_now");
    public static readonly ResourceKey PaidBy = ResourceKey.For("customer_display.paid_by");
    public static readonly ResourceKey Received = ResourceKey.For("customer_display.received");
    public static readonly ResourceKey PaidThanks = ResourceKey.For("customer_display.paid_thanks");
    /// <summary>
    /// Sale details shown to the customer. CustomerWithMobile and CustomerOnly are alternatives,
    /// depending on whether a mobile number is available.
    /// </summary>
    public static readonly ResourceKey SaleLine = ResourceKey.For("customer_display.sale_line");
    public static readonly ResourceKey SaleNumber = ResourceKey.For("customer_display.sale_number");
    public static readonly ResourceKey CustomerWithMobile = ResourceKey.For("customer_display.customer_mobile");
    public static readonly ResourceKey CustomerOnly = ResourceKey.For("customer_display.customer_only");
    public static readonly ResourceKey Token = ResourceKey.For("customer_display.token");
    public static readonly ResourceKey Order = ResourceKey.For("customer_display.order");

    /// <summary>
    /// Facts about an item: serial number, warranty length in months, and the date cover runs
    /// until.
    /// </summary>
    public static readonly ResourceKey FactSerial = ResourceKey.For("customer_display.fact.serial");
    public static readonly ResourceKey FactWarranty = ResourceKey.For("customer_display.fact.warranty");
    public static readonly ResourceKey WarrantyMonths = ResourceKey.For("customer_display.warranty_months");
    public static readonly ResourceKey FactCoverTo = ResourceKey.For("customer_display.fact.cover_to");

    // Outgoing messaging's quiet corner. The attribution leads ("Powered by …") and the
    // pill stands alone, answering with its own beat (structure is the
    // beat's — the surface's attribution convention).
    public static readonly ResourceKey PoweredBy = ResourceKey.For("customer_display.powered_by");
    /// <summary>
    /// The brand name is stored as a key too, so no text on the display is hard-coded.
    /// </summary>
    public static readonly ResourceKey WhatsApp = ResourceKey.For("customer_display.whatsapp");

    // Screen 3's total row names itself: the cashier's received inputs could not name the
    // owed figure, and a sentence on the money's screen is the surface's voice.
    public static readonly ResourceKey TotalWord = ResourceKey.For("customer_display.total");

    /// <summary>The trade-in summary block's labels. Generic for many "अदला-बदली"; device-
    /// aware for one ("पुराना iPhone 13 जमा किया"); "₹ बकाया" the balance
    /// beat; "+N अन्य" the truncation tail; "IMEI:" the device-id label.</summary>
    public static readonly ResourceKey TradeInHeading = ResourceKey.For("customer_display.trade_in.heading");
    /// <summary>
    /// Which heading is used depends on the number of trade-ins and whether a device is named, as
    /// the summary above describes.
    /// </summary>
    public static readonly ResourceKey TradeInHeadingDevice = ResourceKey.For("customer_display.trade_in.heading_device");
    public static readonly ResourceKey TradeInHeadingMany = ResourceKey.For("customer_display.trade_in.heading_many");
    public static readonly ResourceKey TradeInImei = ResourceKey.For("customer_display.trade_in.imei");
    public static readonly ResourceKey TradeInMore = ResourceKey.For("customer_display.trade_in.more");

    /// <summary>"+N {new-device-qty} more trade-ins" — the banner's beat. The repaint's overflow chip; the summary block answers
    /// the moment the last shows.</summary>
    public static readonly ResourceKey TradeInMoreTradeIns = ResourceKey.For("customer_display.trade_in.more_trade_ins");

    /// <summary>Banner's money beat: "₹X to pay" / "₹X for you" /
    /// "₹X settled". The customer reads what happens to the bill, not the engine's
    /// signed split.</summary>
    public static readonly ResourceKey TradeInHowPaying = ResourceKey.For("customer_display.trade_in.how_paying");

    /// <summary>Banner's sign reflex: "₹X (paying now)" — the
    /// inline tag next to a trade with paise on the line.</summary>
    public static readonly ResourceKey TradeInPayingNowTag = ResourceKey.For("customer_display.trade_in.paying_now_tag");
}
