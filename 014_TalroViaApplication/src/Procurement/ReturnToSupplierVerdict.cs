using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

# pragma warning disable HAI002
/// <summary>
/// What returning goods to a supplier came to; each refusal names its own cause.
/// </summary>
[EditionFeature(Feature.ReturnToSupplier)]
public enum ReturnToSupplierVerdict
{
    /// <summary>
    /// Booked.
    /// </summary>
    Applied = 1,
    /// <summary>
    /// No supplier was named.
    /// </summary>
    SupplierRequired = 2,
    /// <summary>
    /// The supplier is unknown.
    /// </summary>
    UnknownSupplier = 3,
    /// <summary>
    /// The return names no items.
    /// </summary>
    NoItems = 4,
    /// <summary>
    /// The named receipt is unknown.
    /// </summary>
    UnknownReceipt = 5,
    /// <summary>
    /// The receipt has been voided.
    /// </summary>
    ReceiptVoided = 6,
    /// <summary>
    /// The receipt belongs to a different supplier.
    /// </summary>
    ReceiptOfAnotherSupplier = 7,
    /// <summary>
    /// A line's quantity is not positive.
    /// </summary>
    NoQuantity = 8,
    /// <summary>
    /// A line names no line of that receipt.
    /// </summary>
    UnknownReceiptLine = 9,
    /// <summary>
    /// The quantities do not agree with the receipt line.
    /// </summary>
    QuantityMismatch = 10,
    /// <summary>
    /// No location was named.
    /// </summary>
    NoLocation = 11,
    /// <summary>
    /// The location is unknown.
    /// </summary>
    UnknownLocation = 12,
    /// <summary>
    /// The product is unknown.
    /// </summary>
    UnknownProduct = 13,
    /// <summary>
    /// The product is not stock-tracked.
    /// </summary>
    ProductNotTracked = 14,
    /// <summary>
    /// The receipt carries no cost for its goods.
    /// </summary>
    ReceiptCostNotValued = 15,
    /// <summary>
    /// The value to return is not valid.
    /// </summary>
    ReturnValueInvalid = 16,
    /// <summary>
    /// More would go back than the receipt still has left to return.
    /// </summary>
    ExceedsReceived = 17,

    /// <summary>The named receipt's goods are already recorded out by a sale, a transfer, a wastage or an earlier return and cannot be sent back.</summary>
    GoodsAlreadyIssued = 18,

    /// <summary>The precise version of a return disagrees with what the receipt line booked - the money to reverse is the figure of record the receipt carries, never a calculation now.</summary>
    ValueMismatch = 19,

    /// <summary>The reason interpolates into a wire token and into seeded books.reason text.</summary>
    ReasonNotPrintable = 20,

    /// <summary>A preview reported no figures and no outstanding-approval link, so no confirmable preview exists; repeat the write request to reach verification or directly into stock.</summary>
    PreviewNotFound = 21,

    /// <summary>Negative overrides would rebook purchase-return value to an ad hoc account and opposite-sign receipt lines would split the receipt's item withholding bases and rates.</summary>
    AdjustmentNotPermitted = 22,

    /// <summary>VAT cash stocks are not the exact value components of a supplier receipt and therefore cannot reconstruct the receipt's posted ledger legs.</summary>
    ReceiptCostNotExactlyReconstructible = 23,
}
