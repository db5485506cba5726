using System;
using System.Collections.Generic;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The name directory stock readings draw on: documents, the users behind them,
    /// the places stock rests, the products and the suppliers.
    /// </summary>
    public interface IStockNameDirectory
    {
        /// <summary>
        /// Every requested document's kind and reference.
        /// </summary>
        IReadOnlyDictionary<Guid, StockDocumentFacts> Documents(
            IReadOnlyCollection<StockDocumentRef> documents);

        /// <summary>
        /// Display names of the requested users, keyed by uid, so a ledger row names who made it.
        /// </summary>
        IReadOnlyDictionary<Guid, string> Users(IReadOnlyCollection<Guid> users);

        /// <summary>
        /// Every requested location's display name.
        /// </summary>
        IReadOnlyDictionary<Guid, string> Locations(IReadOnlyCollection<Guid> locations);

        /// <summary>
        /// Every requested product's name, keyed by uid.
        /// </summary>
        IReadOnlyDictionary<Guid, StockProductName> Products(IReadOnlyCollection<Guid> products);

        /// <summary>
        /// Every requested supplier's display name, so a purchase row names its counterparty.
        /// </summary>
        IReadOnlyDictionary<Guid, string> Suppliers(IReadOnlyCollection<Guid> suppliers);
    }
}
