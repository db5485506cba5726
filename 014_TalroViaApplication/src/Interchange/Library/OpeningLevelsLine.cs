using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Reviewed reorder levels for one already resolved imported product, counted
/// in its base unit.
/// </summary>
[EditionFeature(Feature.BusinessFunctions)]
public readonly record struct OpeningLevelsLine(
    Guid ProductUid,
    Quantity Minimum,
    Quantity ReorderPoint,
    Quantity ReorderQuantity);
