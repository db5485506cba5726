using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The result of exporting a count sheet.
/// </summary>
[EditionFeature(Feature.StockCount)]
public enum CountExportVerdict
{
    /// <summary>
    /// The sheet was written.
    /// </summary>
    Exported = 1,
    /// <summary>No count with that id.</summary>
    UnknownCount,
    /// <summary>The count holds no lines — empty because nothing in it tracks separately.</summary>
    NothingToCount
}
