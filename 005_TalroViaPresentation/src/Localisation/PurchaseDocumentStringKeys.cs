namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the purchase documents: order, return and payment voucher. The shop signs for one
/// and the supplier's rep signs for the other.
/// </summary>
public static class PurchaseDocumentStringKeys
{
    /// <summary>
    /// The three document titles. Each key's string is the name the catalogue looks up, so renaming
    /// a field is harmless but changing the string needs the same change in both the English and
    /// the Urdu catalogue.
    /// </summary>
    public static readonly ResourceKey TitleOrder = ResourceKey.For("purchasedocs.title.order");
    public static readonly ResourceKey TitleReturn = ResourceKey.For("purchasedocs.title.return");
    public static readonly ResourceKey TitleVoucher = ResourceKey.For("purchasedocs.title.voucher");
    /// <summary>
    /// Marks a document that is not yet posted, so a printed draft cannot be taken for the final
    /// one.
    /// </summary>
    public static readonly ResourceKey StatusDraft = ResourceKey.For("purchasedocs.status.draft");

    /// <summary>
    /// Header facts every purchase document prints near its title.
    /// </summary>
    public static readonly ResourceKey Made = ResourceKey.For("purchasedocs.made");
    public static readonly ResourceKey Reference = ResourceKey.For("purchasedocs.reference");
    public static readonly ResourceKey Page = ResourceKey.For("purchasedocs.page");

    /// <summary>
    /// The party block that names the supplier, with its national tax number beside it.
    /// </summary>
    public static readonly ResourceKey PartySupplier = ResourceKey.For("purchasedocs.party.supplier");
    public static readonly ResourceKey Ntn = ResourceKey.For("purchasedocs.ntn");

    /// <summary>
    /// The dated facts beside the party block. Only some document kinds have an expected day or a
    /// document they stand against.
    /// </summary>
    public static readonly ResourceKey FactDate = ResourceKey.For("purchasedocs.fact.date");
    public static readonly ResourceKey FactExpected = ResourceKey.For("purchasedocs.fact.expected");
    public static readonly ResourceKey FactAgainst = ResourceKey.For("purchasedocs.fact.against");
    public static readonly ResourceKey FactReference = ResourceKey.For("purchasedocs.fact.reference");

    /// <summary>
    /// Line-table headings. Bill and Cleared are the columns a payment voucher uses for the bills
    /// it settles.
    /// </summary>
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("purchasedocs.column.product");
    public static readonly ResourceKey ColumnQuantity = ResourceKey.For("purchasedocs.column.quantity");
    public static readonly ResourceKey ColumnUnitCost = ResourceKey.For("purchasedocs.column.unit_cost");
    public static readonly ResourceKey ColumnTotal = ResourceKey.For("purchasedocs.column.total");
    public static readonly ResourceKey ColumnBill = ResourceKey.For("purchasedocs.column.bill");
    public static readonly ResourceKey ColumnCleared = ResourceKey.For("purchasedocs.column.cleared");

    /// <summary>
    /// The totals band. Order and return each close on their own total caption.
    /// </summary>
    public static readonly ResourceKey TotalSubtotal = ResourceKey.For("purchasedocs.total.subtotal");
    public static readonly ResourceKey TotalDiscount = ResourceKey.For("purchasedocs.total.discount");
    public static readonly ResourceKey TotalTax = ResourceKey.For("purchasedocs.total.tax");
    public static readonly ResourceKey TotalOrder = ResourceKey.For("purchasedocs.total.order");
    public static readonly ResourceKey TotalReturn = ResourceKey.For("purchasedocs.total.return");

    /// <summary>
    /// Free-text blocks a document may carry. BlockNotePlain is a second note key beside BlockNote.
    /// </summary>
    public static readonly ResourceKey BlockNote = ResourceKey.For("purchasedocs.block.note");
    public static readonly ResourceKey BlockTerms = ResourceKey.For("purchasedocs.block.terms");
    public static readonly ResourceKey BlockReason = ResourceKey.For("purchasedocs.block.reason");
    public static readonly ResourceKey BlockNotePlain = ResourceKey.For("purchasedocs.block.note_plain");

    /// <summary>What a supplier shows when it takes goods back - the bill still stands, the shop is owed less.</summary>
    public static readonly ResourceKey ReturnLowersOwe = ResourceKey.For("purchasedocs.return.lowers_owe");

    /// <summary>What a supplier shows when its bill was already paid and the refund comes back the other way.</summary>
    public static readonly ResourceKey ReturnMoneyBack = ResourceKey.For("purchasedocs.return.money_back");

    /// <summary>
    /// The payment voucher's headline figures and the heading over the bills it clears.
    /// </summary>
    public static readonly ResourceKey VoucherFigureAmount = ResourceKey.For("purchasedocs.voucher.figure_amount");
    public static readonly ResourceKey VoucherFigureMethod = ResourceKey.For("purchasedocs.voucher.figure_method");
    public static readonly ResourceKey VoucherFigureFrom = ResourceKey.For("purchasedocs.voucher.figure_from");
    public static readonly ResourceKey VoucherClearedHeading = ResourceKey.For("purchasedocs.voucher.cleared_heading");
    /// <summary>
    /// Names a payment made before any bill, one that settles nothing yet.
    /// </summary>
    public static readonly ResourceKey VoucherAdvance = ResourceKey.For("purchasedocs.voucher.advance");

    /// <summary>
    /// Signature captions. An order or return uses the shop and supplier pair, and a voucher uses
    /// paid-by and received-by.
    /// </summary>
    public static readonly ResourceKey SignatureShop = ResourceKey.For("purchasedocs.signature.shop");
    public static readonly ResourceKey SignatureSupplier = ResourceKey.For("purchasedocs.signature.supplier");
    public static readonly ResourceKey SignaturePaidBy = ResourceKey.For("purchasedocs.signature.paid_by");
    public static readonly ResourceKey SignatureReceivedBy = ResourceKey.For("purchasedocs.signature.received_by");

    /// <summary>The shared documents line for an order.</summary>
    public static readonly ResourceKey ShareOrder = ResourceKey.For("purchasedocs.share.order");

    /// <summary>The shared order line naming the day the order is due.</summary>
    public static readonly ResourceKey ShareOrderExpected = ResourceKey.For("purchasedocs.share.order_expected");

    /// <summary>One "product x quantity" item named on the shared documents line.</summary>
    public static readonly ResourceKey ShareItem = ResourceKey.For("purchasedocs.share.item");

    /// <summary>Closes the shared documents line once its names run over what it lists.</summary>
    public static readonly ResourceKey ShareMore = ResourceKey.For("purchasedocs.share.more");

    /// <summary>What the shared documents wording puts between consecutive names.</summary>
    public static readonly ResourceKey ShareListSeparator = ResourceKey.For("purchasedocs.share.list_separator");

    /// <summary>The column heading for an order line still to be priced.</summary>
    public static readonly ResourceKey ColumnPriceToQuote = ResourceKey.For("purchasedocs.column.price_to_quote");

    /// <summary>The order total's caption over its priced lines.</summary>
    public static readonly ResourceKey TotalOrderPriced = ResourceKey.For("purchasedocs.total.order_priced");

    /// <summary>The "left to quote" block an order carries when some of its lines are not yet priced.</summary>
    public static readonly ResourceKey BlockUnpriced = ResourceKey.For("purchasedocs.block.unpriced");

    /// <summary>Its text where it reads as a sentence.</summary>
    public static readonly ResourceKey BlockUnpricedText = ResourceKey.For("purchasedocs.block.unpriced_text");

    /// <summary>The shared documents clause naming the unquoted lines outright - the rep prices them back.</summary>
    public static readonly ResourceKey ShareTotalUnquoted = ResourceKey.For("purchasedocs.share.total_unquoted");

    /// <summary>The shared documents clause naming the part an order names but does not yet price.</summary>
    public static readonly ResourceKey ShareTotalPart = ResourceKey.For("purchasedocs.share.total_part");
}
