using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One product's <em>own</em> totals for the stock panel.
///
/// It carries arrived values only, so a consumer can render from this envelope alone without
/// importing the catalog.
/// </summary>
/// <param name="ProductUid">Which product these totals are OF.</param>
/// <param name="Rows">One entry per outlet the operator may see.</param>
/// <param name="TotalQuantity">The permitted rows summed.</param>
/// <param name="Fields">The product's own fields, already resolved for display.</param>
public sealed record StockPanelView(
    Guid ProductUid,
    IReadOnlyList<PermittedRow> Rows,
    Quantity TotalQuantity,
    IReadOnlyList<string> Fields);

/// <summary>
/// One outlet's slice of a <see cref="StockPanelView"/>.
/// </summary>
public sealed record StockPanelRow(
    Guid LocationUid,
    Quantity Quantity,
    Money Value,
    Money? AverageUnitCost,
    StockCondition Condition);
