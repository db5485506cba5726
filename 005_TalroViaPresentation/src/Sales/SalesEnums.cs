/*
 * Declares sales-screen enums: key classes and verdicts for add-count input, the entry intent, and
 * toast kinds.
 */
namespace TalroVia.Presentation.Sales;

public enum AddCountKey
{
    Other = 0,
    Printable = 1,
    Terminator = 2,
}

public enum AddCountKeyVerdict
{
    /// <summary>
    /// Pass is zero, so an unset verdict reads as Pass.
    /// </summary>
    Pass = 0,
    Swallow = 1,
    Reject = 2,
}

public enum EntryIntent
{
    Idle = 0,
    Typing = 1,
    Scan = 2,
}

public enum SalesToastKind
{
    PrintOutcome = 0,
    PrintAlert = 1,
    ReprintOutcome = 2,
    DrawerOutcome = 3,
    AutoLockWarning = 4,
    HeldOutcome = 5,
    FireOutcome = 6,
    LockedAction = 7,
    PackOutcome = 8,
    StockRefused = 9,
    KeysChanged = 10,
    OtherItemOutcome = 11,
    BillDiscountBlocked = 12,
    BillDiscountDropped = 13,
    DiscountRefused = 14,
    PriceRefused = 15,
}
