using System;
using System.Collections.Generic;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The stock ledger read model.
    /// </summary>
    public interface IStockLedgerQuery
    {
        /// <summary>
        /// The changes of this product at this location the query asks for, newest first.
        /// </summary>
        IReadOnlyList<StockLedgerEntry> Read(StockLedgerQuery query);

        /// <summary>
        /// The stock this product and location held before
        /// <paramref name="beforeBusinessDay"/> — the number a ledger page's first row is
        /// measured from.
        /// </summary>
        StockValuation OpeningBefore(Guid productUid, Guid locationUid,
            DateOnly beforeBusinessDay, Unit baseUnit);

        /// <summary>
        /// The movement at a location strictly after <paramref name="after"/> and at or before
        /// <paramref name="until"/>. <paramref name="batchUid"/> <c>null</c> is the product's
        /// total across every lot there; a value sums just that lot.
        /// </summary>
        Quantity MovementBetween(Guid productUid, Guid locationUid, Guid? batchUid,
            DateTimeOffset after, DateTimeOffset until, Unit baseUnit);
    }
}
