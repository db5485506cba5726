namespace TalroVia.Presentation.ViewModels;

/// <summary>What is wrong with one row of a product's pack sizes, if anything.</summary>
public enum PackRowIssue
{
    /// <summary>
    /// None is zero, so a default row reports no issue.
    /// </summary>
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
    PriceBelowMinimum = 16
}
