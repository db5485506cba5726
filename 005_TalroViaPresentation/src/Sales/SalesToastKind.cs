/*
 * Sales toast kinds numbered implicitly from PrintOutcome at 0 to PriceRefused at 15, so inserting
 * a member shifts every later value.
 */
namespace TalroVia.Presentation.Sales;

public enum SalesToastKind
{
    PrintOutcome = 0,

    PrintAlert,

    ReprintOutcome,

    DrawerOutcome,

    AutoLockWarning,

    HeldOutcome,

    FireOutcome,

    LockedAction,

    PackOutcome,

    StockRefused,

    KeysChanged,

    OtherItemOutcome,

    BillDiscountBlocked,

    BillDiscountDropped,

    DiscountRefused,

    PriceRefused
}
