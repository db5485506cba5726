using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Which stock level a stepper changes.</summary>
[EditionFeature(Feature.ReorderWorksheet)]
public enum SteppableLevel
{
    /// <summary>
    /// The explicit values keep each stepper tied to the same level if members are added.
    /// </summary>
    ReorderPoint = 0,
    ReorderQuantity = 1,
    LowStockQuantity = 2
}
