/*
 * Twenty outcomes of a pack-level edit on a product, numbered one to twenty with no zero member,
 * so a default value matches no outcome.
 */
namespace TalroVia.Application.Catalog;

public enum PackLevelVerdict
{
    Applied = 1,
    UnknownProduct = 2,
    ProductCannotHavePacks = 3,
    UnknownUnit = 4,
    UnitIsTheBase = 5,
    UnitAlreadyAPack = 6,
    FactorNotWhole = 7,
    FactorOutOfRange = 8,
    FactorAlreadyHeld = 9,
    PriceMissing = 10,
    PriceNegative = 11,
    HoldsNotFound = 12,
    PackInUse = 13,
    UnknownPack = 14,
    PackArchived = 15,
    NoChange = 16,
    CostNotPermitted = 17,
    DefaultNotAvailable = 18,
    PriceAboveMrp = 19,
    PriceBelowMinimum = 20,
}
