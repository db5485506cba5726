using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// A product's profit: what it sells for less what it costs to bring in — a derived
/// point of reference, never a value saved.
/// </summary>
[EditionFeature(Feature.BulkProductEditing)]
public static class BulkEditProfit
{
    /// <summary>
    /// The profit on <paramref name="price"/> over <paramref name="cost"/>, or
    /// <see langword="null"/> when either is missing, the price is not above zero, or
    /// the difference overflows.
    /// </summary>
    public static Money? Of(Money? price, Money? cost)
    {
        // Only the price must be above zero. Any cost is accepted, including zero or a negative
        // one, so 150 sale and 90 cost gives 60.
        if (price is not { } sale || sale.ScaledUnits <= 0 || cost is not { } buy)
        {
            return null;
        }

        try
        {
            return sale - buy;
        }
        catch (OverflowException)
        {
            // A difference that overflows is reported as no profit rather than as an error to the
            // grid.
            return null;
        }
    }

    /// <summary>
    /// <see cref="Of(Money?, Money?)"/> over a changed-cells map's sale price and cost
    /// cells.
    /// </summary>
    public static Money? Of(IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective)
    {
        ArgumentNullException.ThrowIfNull(effective);

        // A cell missing from the map, or one holding no money, counts as missing and gives no
        // profit.
        return Of(
            effective.TryGetValue(new BulkEditColumnKey(BulkEditColumn.SalePrice), out BulkEditValue? sale) ? sale.Money : null,
            effective.TryGetValue(new BulkEditColumnKey(BulkEditColumn.Cost), out BulkEditValue? cost) ? cost.Money : null);
    }
}
