using System;
using System.Collections.Generic;
using TalroVia.Application.Procurement;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The lots still in stock for a set of products on this shop.
    /// </summary>
    public interface IProductLotStockQuery
    {
        /// <summary>
        /// A product with no lot in stock may be missing from the dictionary or map to an empty
        /// list.
        /// </summary>
        IReadOnlyDictionary<Guid, IReadOnlyList<LotInStock>> LotsInStock(
            IReadOnlyCollection<Guid> productUids);
    }
}
