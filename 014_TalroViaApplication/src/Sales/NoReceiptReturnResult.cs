namespace TalroVia.Application.Sales;

/// <summary>One refund-without-receipt rule's standing, for the settings screen.</summary>
public enum NoReceiptMode
{
    /// <summary>The door is closed — the screen never offers the no-receipt path.</summary>
    Off = 1,

    /// <summary>Exchange and store credit only, never money back.</summary>
    ExchangeAndCredit = 2,

    /// <summary>Money back is offered too.</summary>
    MoneyBack = 3,
}

/// <summary>Which ceilings a request crossed — the screen renders every ticked box, never one reason at a time.</summary>
[Flags]
public enum NoReceiptApprovalReasons
{
    /// <summary>
    /// No ceiling was crossed. Reasons combine, so NoPermission | OverDayLimit ticks two boxes on
    /// the one screen.
    /// </summary>
    None = 0,

    /// <summary><c>returns.no_receipt</c> is off for the cashier's role.</summary>
    NoPermission = 1 << 0,

    /// <summary>The line's total is above the <c>returns.no_receipt.max_amount</c> ceiling.</summary>
    OverReturnLimit = 1 << 1,

    /// <summary>More than one branch business day has passed since the sale.</summary>
    OverDayLimit = 1 << 2,

    /// <summary>A line's returned quantity exceeds what the sale recorded as sold of that product.</summary>
    MoreThanSold = 1 << 3,
}
