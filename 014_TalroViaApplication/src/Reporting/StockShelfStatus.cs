using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One product's place on the shelf. Four answers, not two: a product past zero is a different
/// problem from one that has simply run out, and the report says which.
/// </summary>
[EditionFeature(Feature.InventoryStock)]
public enum StockShelfStatus
{
    /// <summary>
    /// Numbered from 1, so an unset zero is never read as in stock.
    /// </summary>
    InStock = 1,

    /// <summary>At zero or above, below the reorder point.</summary>
    Low = 2,

    /// <summary>At zero. Nothing has been bought against it although something has been sold.</summary>
    OutOfStock = 3,

    /// <summary>Below zero. A data fault, surfaced rather than hidden, because it is the one to chase.</summary>
    BelowZero = 4,
}
