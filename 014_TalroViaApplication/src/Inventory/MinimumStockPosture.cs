using TalroVia.Application.Procurement;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Inventory
{
    /// <summary>How one product's stock on hand compares with its reorder level.</summary>
    [EditionFeature(Feature.MinimumStockAlerts)]
    public enum ReorderListFilter
    {
        /// <summary>On hand is at or below the level.</summary>
        NeedsReorder,

        /// <summary>On hand is nothing at all.</summary>
        Out,

        /// <summary>
        /// Every product with a level, whatever its stock.
        /// </summary>
        All
    }

    /// <summary>Why a product made no suggestion.</summary>
    [EditionFeature(Feature.MinimumStockAlerts)]
    public enum ReorderNotPlacedReason
    {
        /// <summary>No relationship names a supplier for the product.</summary>
        NoPreferredSupplier = 1,

        /// <summary>There was nothing to order.</summary>
        NothingToOrder = 2,

        /// <summary>
        /// The product could not be found.
        /// </summary>
        UnknownProduct = 3,

        /// <summary>
        /// A suggestion was made but the order for it was refused.
        /// </summary>
        OrderRefused = 4
    }
}
