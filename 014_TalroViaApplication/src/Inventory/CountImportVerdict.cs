using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The result of importing a count file; the file-level refusals copy CountFileVerdict.
/// </summary>
[EditionFeature(Feature.StockCount)]
public enum CountImportVerdict
{
    /// <summary>
    /// The file's lines were saved against the count.
    /// </summary>
    Imported = 1,
    /// <summary>This file was already taken — every time a device sends it again, it answers the same.</summary>
    AlreadyImported,
    /// <summary>
    /// No count with that id.
    /// </summary>
    UnknownCount,
    /// <summary>
    /// The count is no longer open, so it takes no lines.
    /// </summary>
    NotOpen,
    /// <summary>Read, but turned nothing in from this file — nothing was saved, and that is not a failure.</summary>
    Empty,
    NoHeader,
    UnreadableQuantity,
    NegativeQuantity,
    DuplicateCode,
    MissingCode,
    /// <summary>A code nothing in this shop has, on a count that takes any barcode — a typo, and no product was created.</summary>
    UnknownCode,
    /// <summary>A code that is a real product at another shop, where this count's scope says exactly what counts here.</summary>
    OutOfScope,
    /// <summary>
    /// The batch named does not belong to the product.
    /// </summary>
    UnknownBatch
}
