namespace TalroVia.Application.Sales;

/// <summary>Whether a sale's returns UNDO can stand.</summary>
public enum ReturnVoidVerdict
{
    /// <summary>The return was undone: the returned units are off the shelf again and the line is back to sell from.</summary>
    Voided = 1,

    /// <summary>No reason was given — try again.</summary>
    ReasonRequired,
    /// <summary>
    /// These count on from ReasonRequired in order, so adding a value anywhere but the end shifts
    /// the numbers after it.
    /// </summary>
    UnknownReturn,
    AlreadyVoided,

    AlreadyReplaced,

    IsExchange,
    /// <summary>
    /// The undo is refused once store credit the return issued has been spent.
    /// </summary>
    StoreCreditSpent,
    DeviceMovedOn,
    LotShort,
    /// <summary>
    /// The units the undo would put back on the shelf are no longer in stock to take off again.
    /// </summary>
    StockShort,

    /// <summary>No cash session is open — undoing a taking-back is never a reason to start one.</summary>
    NoOpenSession,

    /// <summary>The store-credit confirmation is with its own machine.</summary>
    StoreCreditNeedsProfessional,
}

/// <summary>
/// Whether a FINALISED sale may be corrected beside itself — the preview's verdict before
/// any screen renders it.
/// </summary>
public enum SaleCorrectionVerdict
{
    /// <summary>
    /// A preview only; Ready writes nothing.
    /// </summary>
    Ready = 1,
    ReasonRequired,
    UnknownSale,
    AlreadyVoided,

    /// <summary>A correction under a return would rewrite quantities whose credit already posted.</summary>
    HasReturns,

    IsExchange,
    UsedStoreCredit,

    /// <summary>No cash session is open — a correction is never a reason to start one.</summary>
    SessionClosed,

    /// <summary>The sale can no longer be reopened.</summary>
    NotReopenable,

    /// <summary>
    /// A sale carrying a trade-in cannot be corrected.
    /// </summary>
    HasTradeIn,
}
