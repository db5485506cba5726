using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Which products the low-stock or out-of-stock report is about.</summary>
[EditionFeature(Feature.InventoryStock)]
public enum StockLevelScope
{
    /// <summary>Stock at or above zero but below reorder.</summary>
    Low = 1,

    /// <summary>
    /// Stock at zero or below. Below zero reads as out of stock too, and is collected on its
    /// own by <see cref="StockReportKeys.TileBelowZero"/> because it is a data fault to chase,
    /// not a reorder to raise.
    /// </summary>
    Out = 2,

    /// <summary>The store's name for <see cref="Low"/>: at or below the reorder level.</summary>
    AtOrBelow = Low,
}
