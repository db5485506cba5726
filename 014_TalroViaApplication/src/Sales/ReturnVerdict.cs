namespace TalroVia.Application.Sales;

/// <summary>The outcome of one return save.</summary>
public enum ReturnVerdict
{
    /// <summary>
    /// Only Recorded saved the return; the verdicts after it count on from 1 in order, so new ones
    /// belong at the end.
    /// </summary>
    Recorded = 1,
    UnknownSale,
    NothingSelected,
    ExceedsRemaining,
    ReasonRequired,
    SaleVoided,
    DrawerCannotCover,
    NoOpenSession,
    RefundNotPermitted,
    RefundNeedsApproval,
    UnknownProduct,
    ReasonNotConfigured,
    CostUnknown,
    PriceNotStated,
    SerialMismatch,
    StoreCreditNeedsCustomer,
    StoreCreditUnavailable,
    MoneyBackNotOffered,
    StoreCreditNotOffered,
    StoreCreditNeedsPhone,
    StoreCreditExpiryInvalid,

    /// <summary>A device-linked line with no usable serial can go back in ONLY through the buyback swing.</summary>
    SerialNeedsBuyback,

    NoReceiptNotOffered,
    NoReceiptNeedsApproval,
    ApproverNotEntitled,
    ApproverIsRequester,
    PriceAboveToday,

    /// <summary>The return needs a customer on the sale.</summary>
    CustomerRequired,
    CustomerNeedsPhone,
    UnknownLot,
    NoPriceToday,
    NeedsWindowApproval,
}
