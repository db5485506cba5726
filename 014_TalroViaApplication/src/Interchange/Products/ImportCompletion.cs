using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// What a duplicate row offers the product the shop already holds: the barcodes, pack levels,
/// reorder levels and opening stock it names, read as typed. The writer adds only what the product
/// is missing.
/// </summary>
/// <param name="Line">The duplicate row's line in the file.</param>
/// <param name="ContinuationLines">The lines of the row's continuations.</param>
/// <param name="ProductUid">The product the row names.</param>
/// <param name="Product">The row as typed.</param>
/// <param name="Packs">The pack levels of the row and its continuations, in file order.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record ImportCompletion(
    int Line,
    IReadOnlyList<int> ContinuationLines,
    Guid ProductUid,
    ProductImportRow Product,
    IReadOnlyList<ImportPackLevel> Packs)
{
    /// <summary>Whether the row names any reorder level.</summary>
    public bool HasReorder => Product.ReorderMinimum is not null || Product.ReorderPoint is not null
        || Product.ReorderQuantity is not null;

    /// <summary>The opening stock the row names; zero when it names none.</summary>
    public decimal OpeningQuantity => Product.OpeningQuantity ?? 0m;

    /// <summary>Whether the row offers the product anything at all.</summary>
    public bool HasAnything => Product.Barcode.Length > 0 || Product.BarcodesExtra.Count > 0
        || Packs.Count > 0 || HasReorder || OpeningQuantity > 0m;
}
