using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// Moves one amount of held stock between two variants of one main product
    /// as a single transfer document.
    /// </summary>
    [EditionFeature(Feature.ProductVariants)]
    public interface IVariantStockDistributor
    {
        /// <summary>
        /// Moves the stock as one transfer document, so both variants change together or neither
        /// does.
        /// </summary>
        Task<VariantStockDistributionWrite> DistributeToVariantsAsync(
            Guid actorUid, Guid? registerUid, VariantStockDistribution request,
            CancellationToken cancellationToken = default);
    }
}
