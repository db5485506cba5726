using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// Reconciles devices sold before variant stock was split.
    /// </summary>
    [EditionFeature(Feature.ProductVariants)]
    public interface IEarlierVariantSplitPublisher
    {
        /// <summary>
        /// Runs across the whole shop rather than for one product; the result reports what was
        /// published.
        /// </summary>
        Task<EarlierVariantSplitsPublished> PublishEarlierVariantSplitsAsync(
            Guid actorUid, CancellationToken cancellationToken = default);
    }
}
