using System;
using System.Collections.Generic;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The current availability read model. Amounts expose
    /// their shop-wide total with a per-location breakdown.
    /// </summary>
    public interface IStockPositionQuery
    {
        /// <summary>One product at one location.</summary>
        StockValuation At(Guid productUid, Guid locationUid, Unit baseUnit);

        /// <summary>
        /// One product's per-location breakdown.
        /// </summary>
        IReadOnlyList<LocationStock> AcrossLocations(Guid productUid, Unit baseUnit);

        /// <summary>
        /// The batched form of AcrossLocations, one read for many products, keyed by product uid.
        /// </summary>
        IReadOnlyDictionary<Guid, IReadOnlyList<LocationStock>> AcrossLocationsMany(
            IReadOnlyList<ProductBaseUnit> products);

        /// <summary>
        /// The whole shop's stock at cost, across every location.
        /// </summary>
        Money ShopStockValue();
        /// <summary>
        /// True where the product holds stock at any location.
        /// </summary>
        bool HoldsStock(Guid productUid);
        /// <summary>
        /// True where anything is held at that location.
        /// </summary>
        bool LocationHoldsStock(Guid locationUid);
        /// <summary>
        /// How many products each location holds, keyed by location uid.
        /// </summary>
        IReadOnlyDictionary<Guid, int> ProductsHeldByLocation();
    }
}
