using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One movement reason's physical flow over the read window: the count of entries, and the net signed
/// <see cref="Quantity"/>.
/// </summary>
/// <param name="Reason">The movement reason this bucket folds.</param>
/// <param name="Direction">The direction the movements of this reason were counted in.</param>
/// <param name="Entries">How many movements the window found carrying this reason.</param>
/// <param name="Quantity">Net signed quantity across those entries.</param>
/// <param name="Value">Net signed value of those entries; <c>null</c> when no value is available.</param>
[EditionFeature(Feature.InventoryReporting)]
public readonly record struct StockFlowByReason(
    MovementReason Reason,
    MovementDirection Direction,
    int Entries,
    Quantity Quantity,
    Money? Value);
