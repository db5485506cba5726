using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// Writes one cohort of stock levels in a single save.
    /// </summary>
    [EditionFeature(Feature.MinimumStockAlerts)]
    public interface IReplenishmentBatchWriter
    {
        /// <summary>
        /// One save for the whole cohort, so the levels are written together rather than one by
        /// one.
        /// </summary>
        void SaveAll(IReadOnlyList<ReplenishmentLevels> levels);
    }
}
