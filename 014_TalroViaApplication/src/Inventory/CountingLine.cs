using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Inventory;

/// <summary>One product row on a counting surface: what was counted, in which unit.</summary>
[EditionFeature(Feature.StockCounting)]
public readonly record struct CountingLine(Guid ProductUid, string ProductName, string UnitCode, Quantity? Counted);
