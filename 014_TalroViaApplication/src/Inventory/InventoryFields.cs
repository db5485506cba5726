/*
 * Lists, for stock-panel rows and ledger movement lines, each exposed field's name, the permission
 * it needs, and the selector that reads it from the row. Cost-related fields need
 * Permissions.ProductViewCost, and all other fields pass null.
 */
using TalroVia.Application.Security;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The inventory slice's sensitive-field declarations.
/// </summary>
public static class InventoryFields
{
    /// <summary>
    /// Location, quantity and condition are listed with no permission, while value and average unit
    /// cost need the cost permission.
    /// </summary>
    public static IReadOnlyList<DataField<StockPanelRow>> StockPanel { get; } =
    [
        new("location", null, row => row.LocationUid),
        new("quantity", null, row => row.Quantity),
        new("condition", null, row => row.Condition),
        new("value", Permissions.ProductViewCost, row => row.Value),
        new("average_unit_cost", Permissions.ProductViewCost, row => row.AverageUnitCost),
    ];

    /// <summary>
    /// Most selectors read through the line's Entry, except running_quantity and running_value,
    /// which come from the line itself. Only the four cost fields are gated.
    /// </summary>
    public static IReadOnlyList<DataField<StockMovementLine>> MovementLine { get; } =
    [
        new("entry", null, line => line.Entry.Uid),
        new("business_day", null, line => line.Entry.BusinessDay),
        new("occurred_at", null, line => line.Entry.OccurredAt),
        new("reason", null, line => line.Entry.Reason),
        new("source_type", null, line => line.Entry.SourceType),
        new("source", null, line => line.Entry.SourceUid),
        new("corrects", null, line => line.Entry.CorrectsUid),
        new("quantity_delta", null, line => line.Entry.QuantityDelta),
        new("running_quantity", null, line => line.RunningQuantity),
        new("unit_cost", Permissions.ProductViewCost, line => line.Entry.UnitCostApplied),
        new("cost_effect", Permissions.ProductViewCost, line => line.Entry.CostEffect),
        new("cost_basis", Permissions.ProductViewCost, line => line.Entry.Basis),
        new("running_value", Permissions.ProductViewCost, line => line.RunningValue),
    ];
}
