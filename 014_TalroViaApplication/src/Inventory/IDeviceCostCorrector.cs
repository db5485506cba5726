/*
 * Declares the Customers-edition call that records a cost for a sold unit whose cost was unknown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// Closes a sold unit's unknown cost.
    /// </summary>
    [EditionFeature(Feature.Customers)]
    public interface IDeviceCostCorrector
    {
        /// <summary>
        /// The till uid is optional, and the result comes back as a DeviceCostWrite.
        /// </summary>
        Task<DeviceCostWrite> CorrectCostAsync(
            Guid actorUid, Guid? registerUid, DeviceCostCorrection correction,
            CancellationToken cancellationToken = default);
    }
}
