/*
 * Problems a pack row can show, None being zero: unit, holds, factor, price and barcode checks, a
 * blocked restore, a refusal, and prices above MRP or below minimum.
 */
namespace TalroVia.Presentation.ViewModels;

public enum PackRowIssue
{
    None = 0,
    UnitMissing = 1,
    UnitDuplicate = 2,
    UnitIsTheBase = 3,
    HoldsMissing = 4,
    HoldsNotWhole = 5,
    HoldsOutOfRange = 6,
    HoldsChoose = 7,
    FactorDuplicate = 8,
    PriceMissing = 9,
    PriceUnreadable = 10,
    BarcodeTaken = 11,
    BarcodeTwice = 12,
    RestoreBlocked = 13,
    Refused = 14,
    PriceAboveMrp = 15,
    PriceBelowMinimum = 16,
}
