using System;
using System.Collections.Generic;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The reorder level's and maximum level's saved home.
    /// </summary>
    public interface IReplenishmentStore
    {
        /// <summary>
        /// What this product's levels are at one location.
        /// </summary>
        ReplenishmentLevels Find(Guid productUid, Guid locationUid, Unit baseUnit);

        /// <summary>
        /// Every one of these products' levels at one location in one read.
        /// </summary>
        IReadOnlyDictionary<Guid, ReplenishmentLevels> FindMany(
            IReadOnlyList<ProductBaseUnit> products, Guid locationUid);

        /// <summary>
        /// Writes the levels at their own location.
        /// </summary>
        void Save(ReplenishmentLevels levels);

        /// <summary>
        /// The products holding a level at this location.
        /// </summary>
        IReadOnlyList<Guid> ProductsWithLevelsAt(Guid locationUid);
    }
}
