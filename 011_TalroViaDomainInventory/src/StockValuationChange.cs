using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// What one movement did to a <see cref="StockValuation"/>: the position it left, and the signed
/// figures it moved by.
/// </summary>
/// <param name="Result">The position after the movement.</param>
/// <param name="QuantityDelta">The signed quantity, in the base unit: positive in, negative out.</param>
/// <param name="CostEffect">The signed cost the movement carries: positive on a receipt, negative on an issue, zero on a revaluation.</param>
/// <param name="ValueDelta">The signed change in the value the position is carried at.</param>
/// <param name="Basis">What the cost stood on.</param>
public readonly record struct StockValuationChange(
    StockValuation Result,
    Quantity QuantityDelta,
    Money CostEffect,
    Money ValueDelta,
    CostBasis Basis);
