using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One orderable row of the managerial reorder list.
/// Nothing is persisted and no purchase order is drafted: the row only says what a low product is called, whose it is and
/// how much of it to order to bring stock back above its minimum. Acting on it (drafting the purchase order) is a
/// separate, deliberate step a manager takes from that order's own screen.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public sealed record ReorderListRow(
    Guid ProductUid,
    string Name,
    string Sku,
    Quantity OnHand,
    Quantity Minimum,
    Quantity ReorderPoint,
    Quantity ReorderQuantity,
    Quantity SuggestedQuantity,
    Guid? SupplierUid,
    string SupplierName,
    StockCondition Condition,
    Quantity OnOrder);

/// <summary>One supplier's rows — the group a manager raises one purchase order for.</summary>
[EditionFeature(Feature.Purchasing)]
public sealed record ReorderSupplierGroup(
    Guid? SupplierUid,
    string SupplierName,
    IReadOnlyList<ReorderListRow> Rows);

/// <summary>
/// The result of ReorderListQuery: the products that need — or, for "Out", have a configured level but nothing at all
/// on-hand/on-order — restocking, at a location. AnyLevelsConfigured lets the screen say "nothing is set up yet" instead
/// of "nothing is low" when no stock level has ever had a minimum/reorder point.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public sealed record ReorderListPage(
    Guid LocationUid,
    IReadOnlyList<ReorderListRow> Rows,
    bool AnyLevelsConfigured,
    int Low,
    int Out)
{
    /// <summary>
    /// The same rows, grouped by supplier — one order per supplier. Products with no supplier designated are grouped
    /// together and listed after the suppliers, which are sorted by name.
    /// </summary>
    public IReadOnlyList<ReorderSupplierGroup> BySupplier =>
        Rows.GroupBy(row => row.SupplierUid)
            .Select(group => new ReorderSupplierGroup(
                group.Key,
                group.First().SupplierName,
                [.. group]))
            .OrderByDescending(group => group.SupplierUid is not null)
            .ThenBy(group => group.SupplierName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
}

/// <summary>
/// How much a product needs ordering so stock is back above its minimum.
/// Nothing is persisted and no purchase order is drafted: this only says how much of a low product to order.
/// Acting on it (drafting the purchase order) is a separate, deliberate step a manager takes from that
/// order's own screen.
///
/// Quantities are converted to the product's base unit before they are compared, and the result is in that base unit.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public static class ReorderSuggestion
{
    /// <summary>
    /// How much to order: the configured replenishment quantity. When no replenishment quantity is configured (zero),
    /// falls back to the classic top-up to reorder point.
    /// </summary>
    public static Quantity For(Quantity onHand, Quantity reorderPoint, Quantity reorderQuantity) =>
        For(onHand, reorderPoint, reorderQuantity, Quantity.Zero(onHand.Unit.BaseUnit));

    /// <summary>
    /// How much to order, reducing the suggestion by what is already on order (sent but not yet received), so a manager never
    /// doubles an existing purchase order. The suggestion never goes below zero.
    /// </summary>
    public static Quantity For(Quantity onHand, Quantity reorderPoint, Quantity reorderQuantity, Quantity onOrder)
    {
        // Everything is compared in scaled base units, so an on-order quantity kept in a different
        // pack size still subtracts correctly from an order quantity in another unit.
        long committedUnits = onOrder.ToBase().ScaledUnits;
        // A configured reorder quantity takes priority even when stock sits well below the reorder
        // point. Only a zero reorder quantity falls back to the top-up, for example a point of 20
        // with 7 on hand gives 13.
        long orderUnits = reorderQuantity.ScaledUnits > 0
            ? reorderQuantity.ToBase().ScaledUnits
            : checked(reorderPoint.ToBase().ScaledUnits - onHand.ToBase().ScaledUnits);

        // The on-order amount is taken off after the order size is chosen. With a reorder quantity
        // of 50 and 30 on order, the suggestion is 20; with 60 on order it is held at zero instead
        // of going negative. Overflow throws rather than wrapping.
        return Quantity.FromScaledUnits(Math.Max(0L, checked(orderUnits - committedUnits)), onHand.Unit.BaseUnit);
    }
}
