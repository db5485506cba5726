using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// Applies a confirmed count: posts its adjustment and closes the count. Its answer
    /// says where the apply stopped, not only how it went.
    /// </summary>
    [EditionFeature(Feature.StockTaking)]
    public interface ICountApplyWriter
    {
        /// <summary>
        /// The outcome reports the step the apply reached, so a caller can tell an adjustment
        /// posted with the count left open from nothing posted at all.
        /// </summary>
        Task<CountApplyOutcome> ApplyCountAsync(
            Guid actorUid, Guid? registerUid, NewAdjustment posting, CountClosure closure,
            CancellationToken cancellationToken = default);
    }
}
