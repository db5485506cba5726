using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>An operator's <i>intent</i> for one product's stock at one stock location.</summary>
/// <remarks>
/// Minimum, reorder point and reorder quantity are three separate values: the point below which a shop wants more
/// and the quantity that brings it back are not the same thing.
/// </remarks>
public sealed record ReplenishmentLevels(
  Guid ProductUid,
  Guid LocationUid,
  Quantity Minimum,
  Quantity ReorderPoint,
  Quantity ReorderQuantity
);

/// <summary>The classification of on-hand against a minimum stock level.</summary>
[EditionFeature(Feature.StockManagement)]
public enum StockCondition
{
  /// <summary>On hand is above the minimum, or nothing is set at all.</summary>
  InStock = 1,

  /// <summary>
  /// On hand is above zero and at or below the minimum — an operator warning, never a sales gate.
  /// </summary>
  LowStock = 2,

  /// <summary>On hand is zero or negative.</summary>
  OutOfStock = 3,
}

/// <summary>The rules that act on stock levels — a pure function of on-hand against a minimum.</summary>
public static class Replenishment
{
  /// <summary>The three-state classification, evaluated most-severe-first.</summary>
  /// <remarks>
  /// OUT OF STOCK wins over LOW STOCK, and a shop with no minimum set reads IN STOCK.
  /// </remarks>
  /// <exception cref="InvalidOperationException"><paramref name="onHand"/> names no unit.</exception>
  public static StockCondition Classify(Quantity onHand, Quantity? minimum)
  {
    // A quantity with no unit cannot be put into base units, so it is refused before any
    // comparison. This happens even when the minimum is null and the answer would otherwise be
    // InStock.
    if (!onHand.IsSpecified)
    {
      // Throwing here makes a missing unit visible. Quietly reading it as in stock would hide the
      // condition from the operator.
      throw new InvalidOperationException(
        "The on-hand quantity names no unit, so it cannot be compared with a minimum (CAT-UOM-005)."
      );
    }

    // OUT OF STOCK wins over LOW STOCK, so this is tested first and against nothing else.
    if (onHand.ScaledUnits <= 0)
    {
      // This is decided on the raw scaled units, before any conversion. Zero or below is zero or
      // below in any unit, so both 0 and a negative on hand (for example -2 after an oversell)
      // read OutOfStock whatever the minimum.
      return StockCondition.OutOfStock;
    }

    // Nothing is set, so threshold-driven LOW STOCK is OFF.
    if (minimum is not { ScaledUnits: > 0 } set)
    {
      // A minimum of zero or below counts the same as no minimum. With on hand 5 and a minimum of
      // 0, the result is InStock, never LowStock.
      return StockCondition.InStock;
    }

    // Normalise both to base units before comparing.
    return onHand.ToBase().ScaledUnits > set.ToBase().ScaledUnits
      ? StockCondition.InStock
      : StockCondition.LowStock;
  }

  /// <summary>A resource key for the condition, or for the declared-range error.</summary>
  /// <exception cref="ArgumentOutOfRangeException"><paramref name="condition"/> is not a declared condition.</exception>
  public static string ResourceKeyOf(StockCondition condition) => "inventory.stock-condition." + condition switch
  {
    StockCondition.InStock => "in-stock",
    StockCondition.LowStock => "low-stock",
    StockCondition.OutOfStock => "out-of-stock",
    _ => throw new ArgumentOutOfRangeException(
      nameof(condition),
      condition,
      "Not a declared stock condition."
    ),
  };
}
