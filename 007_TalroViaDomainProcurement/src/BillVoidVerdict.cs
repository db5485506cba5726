namespace TalroVia.Domain.Procurement;

/// <summary>Why a request to void a supplier bill was refused, or that it went through.</summary>
public enum BillVoidVerdict
{
    /// <summary>
    /// Every refusal follows Applied, so any value other than Applied means nothing was voided.
    /// </summary>
    Applied = 1,
    UnknownBill,
    ReasonRequired,
    AlreadyVoided,
    HasPayments,
    HasReturns,
    StockAlreadyMoved,
    FromTradeIn,
}
