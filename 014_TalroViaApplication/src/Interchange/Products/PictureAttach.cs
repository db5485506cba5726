using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Whether one product's picture could be fixed up — and if not, why.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum PictureAttach
{
    /// <summary>
    /// The picture was attached to the product.
    /// </summary>
    Attached = 1,

    /// <summary>The product kept its own picture — Keep won against it.</summary>
    KeptOwn = 2,

    /// <summary>The product is gone from this shop. Nothing in this shop was changed.</summary>
    ProductMissing = 3
}
