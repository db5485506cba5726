using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The <b>stock value by category</b> report — what stock
/// is <i>worth</i>, working down the item-group tree. One
/// <see cref="StockValueCategory"/> per group that actually holds stock, so
/// the array is the answer in one call.
///
/// <para>It reads what stock is <i>worth</i>, where the movement
/// report reads what stock <i>moved</i>.</para>
/// </summary>
[EditionFeature(Feature.InventoryCore)]
public readonly record struct StockValueCategory(
    Guid? CategoryUid,
    string Name,
    string? ParentName,
    int Products,
    Money? CostValue,
    Money? RetailValue,
    Money? Profit,
    decimal? Margin);
