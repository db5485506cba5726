using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Where one planted unit has ended up, read AFTER the import: counted in the shop, sold, sold a
/// second time against an already-spent unit, in need of a person, or written off in the right row
/// of the ledger.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum DevDeviceFate
{
    /// <summary>
    /// Counted as stock in the shop after the import.
    /// </summary>
    InStock = 1,
    Sold = 2,
    SoldTwice = 3,
    ToCheck = 4,
    WrittenOff = 5
}
