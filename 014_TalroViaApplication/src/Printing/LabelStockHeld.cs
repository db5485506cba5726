using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// A product and a quantity of it, in its base unit.
/// </summary>
[EditionFeature(Feature.Labels)]
public readonly record struct LabelStockHeld(Guid ProductUid, decimal QuantityInBase);
