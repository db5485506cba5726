namespace TalroVia.Application.Sales;

/// <summary>
/// The things a sale holds back until somebody confirms them. Referenced by stable tag so an
/// operation cast can grant one of these without this assembly naming every caller.
/// </summary>
public enum GuardedSalesAction
{
    /// <summary>
    /// These numbers are stable tags granted from outside this assembly; never renumber or reuse
    /// one.
    /// </summary>
    ClearEntireSale = 1,

    // The cash and returns services are frozen. Their slots stay taken so no later tag admits
    // an action that is then given the wrong guard.
    Refund = 2,
    /// <summary>
    /// These tags stay reserved even though the services behind them are frozen.
    /// </summary>
    VoidTransaction = 3,
    CashOut = 4,
    CloseRegister = 5,

    /// <summary>A price change, whether upward or below the configured discount floor.</summary>
    ChangePriceBeyondLimit = 6,

    /// <summary>A discount over the configured maximum percentage.</summary>
    DiscountBeyondLimit = 7,
}
