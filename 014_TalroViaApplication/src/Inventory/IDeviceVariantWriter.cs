using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// Commits "these units are not this product, they are that one" as one unit at
    /// one instant — either every serial left and every unit arrived, or none did.
    /// </summary>
    [EditionFeature(Feature.Customers)]
    public interface IDeviceVariantWriter
    {
        /// <summary>
        /// All or nothing: a failed move leaves every serial under its first product, so no retry
        /// has to undo half a move.
        /// </summary>
        Task<DeviceVariantWrite> MoveToVariantAsync(
            Guid actorUid, Guid? registerUid, DeviceVariantMove move,
            CancellationToken cancellationToken = default);
    }
}
