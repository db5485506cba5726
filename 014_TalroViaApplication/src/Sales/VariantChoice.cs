using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Sales;

/// <summary>One variant the chooser offers: the product, its attribute values in axis order, its own
/// price and its counter stock.</summary>
/// <param name="ProductUid">The variant product the pick adds.</param>
/// <param name="ValueNames">The variant's attribute values, one per axis, in axis order (e.g. "M", "Red").</param>
/// <param name="Price">The variant's retail price, or null when it has none.</param>
/// <param name="Available">What the counter holds; null when no stock figure was read.</param>
/// <param name="Condition">How the counter stock stands; null when no stock figure was read.</param>
public sealed record VariantChoice(
    Guid ProductUid,
    IReadOnlyList<string> ValueNames,
    Money? Price,
    Quantity? Available,
    StockCondition? Condition);
