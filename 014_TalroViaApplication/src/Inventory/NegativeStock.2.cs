using System;
using System.Collections.Generic;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Inventory
{
    /// <summary>How far one product's stock reads below zero.</summary>
    public sealed record NegativeStockRow(Guid ProductUid, string ProductName, Unit BaseUnit,
        Quantity Negative, string Sku, string Barcode, string CategoryName)
    {
        /// <summary>
        /// The shown text for the negative figure, in the product's base unit — one place, so
        /// every scope of the list renders it the same way.
        /// </summary>
        public string NegativeDisplay => BaseUnit.Format(Negative.AsDecimalInUnit());

        /// <summary>The SKU cell's text.</summary>
        public string SkuDisplay => string.IsNullOrWhiteSpace(Sku) ? "—" : Sku;
    }

    /// <summary>
    /// The products whose stock reads below zero, up to a limit.
    /// </summary>
    public interface INegativePositionQuery
    {
        /// <summary>
        /// At most limit rows.
        /// </summary>
        IReadOnlyList<NegativeStockRow> BelowZero(int limit);
    }
}
