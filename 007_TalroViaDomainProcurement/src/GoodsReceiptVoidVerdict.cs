namespace TalroVia.Domain.Procurement;

/// <summary>The outcome of a request to void a goods receipt.</summary>
public enum GoodsReceiptVoidVerdict
{
    /// <summary>
    /// Applied is the only value under which the receipt was voided.
    /// </summary>
    Applied = 1,
    UnknownReceipt,
    AlreadyVoided,
    ReasonRequired,
    StockAlreadyMoved,
    BilledReceipt,
}
