using System;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Inventory
{
    /// <summary>One dated consignment on the shelf, with the five numbers a stock worker changes it by.</summary>
    /// <param name="ReceivedQuantity">Every unit received, handed back included — the lot's denominator.</param>
    /// <param name="ReturnedQuantity">Every unit handed back to its supplier.</param>
    /// <param name="SoldQuantity">Every unit matched to a confirmed sale.</param>
    /// <param name="AdjustedQuantity">The net of its posted surpluses and losses.</param>
    /// <param name="CurrentQuantity">What the shelf holds now — the four above, folded together.</param>
    public sealed record ExpiryConsignment(
        Guid ProductUid, string ProductName, Guid LocationUid, string LocationName,
        Guid BatchUid, string LotNumber, DateOnly ExpiryDate,
        Quantity ReceivedQuantity, Quantity ReturnedQuantity, Quantity SoldQuantity,
        Quantity AdjustedQuantity, Quantity CurrentQuantity, Money UnitCost)
    {
        /// <summary>This lot's row value: what <see cref="CurrentQuantity"/> is worth at <see cref="UnitCost"/>.</summary>
        public Money InventoryValue =>
            UnitCost.TimesCeilingToCurrencyMinor(CurrentQuantity.AsDecimalInUnit());
    }
}
