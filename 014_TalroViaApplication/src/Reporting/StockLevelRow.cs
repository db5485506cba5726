using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Reporting;

/// <summary>One stock location on whatever shelf it belongs to — nothing summed within the product.</summary>
/// <remarks>
/// <para>A row is keyed on <c>(Product, Location)</c>, not on the product alone: each location
/// carries its own minimum, reorder quantity and preferred supplier.</para>
/// </remarks>
[EditionFeature(Feature.InventoryReporting)]
public readonly record struct StockLevelRow(
    Guid ProductUid,
    string? ProductName,
    Guid LocationUid,
    string? LocationName,
    Quantity OnHand,
    Quantity? Minimum,
    Quantity? ReorderQuantity,
    Guid? PreferredSupplierUid,
    StockCondition Condition,
    Quantity NetSold,
    DateOnly? LastSoldOn,
    decimal? DaysOfCover)
{
    /// <summary>
    /// <see cref="DaysOfCover"/> is <c>null</c>, so the cover of this row cannot be stated.
    /// </summary>
    public bool CoverIsUnknown => DaysOfCover is null;
}
