using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Why a row was marked as a duplicate: Shop values clash with what the shop already holds, and
/// File values clash with another row of the same file.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum DuplicateReason
{
    /// <summary>
    /// A product by this name is already in the shop.
    /// </summary>
    NameInShop = 1,
    /// <summary>
    /// An earlier row of the same file uses this name.
    /// </summary>
    NameInFile = 2,
    VariantInShop = 3,
    VariantInFile = 4,
    SkuInShop = 5,
    BarcodeInShop = 6,

    /// <summary>
    /// A variant key that sent no SKU, and whose parent the shop already has — filed under it.
    /// Distinct from the no-parent-on-file case (ConstraintBreach): that one is structurally wrong
    /// and aborts; this one answers a question and is reported.
    /// </summary>
    ParentAlreadyHere = 7
}
