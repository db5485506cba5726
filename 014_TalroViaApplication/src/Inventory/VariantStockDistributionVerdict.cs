/*
 * Names how moving held stock between two variants of one main product ended. Members run from 1
 * to 16 with no zero member, so a default value matches none of them.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>How a distribution of stock between variants went.</summary>
    [EditionFeature(Feature.ProductVariants)]
    public enum VariantStockDistributionVerdict
    {
        Applied = 1,
        NothingToMove = 2,
        UnknownProduct = 3,
        NotAMainProduct = 4,
        ClientKeyRequired = 5,
        VariantNotUnderProduct = 6,
        QuantityNotAllowed = 7,
        MoreThanHeld = 8,
        LotNotFound = 9,
        LotClash = 10,
        UnitNotHeld = 11,
        UnitCostUnknown = 12,
        TargetNotADevice = 13,
        NoNumberingSeries = 14,
        StockMoved = 15,
        NoteTooLong = 16,
    }
}
