namespace TalroVia.Application.Interchange.Products;

using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;

/// <summary>
/// One decoded picture, bound to the product it illustrates and to the one
/// worksheet line that named it — enough to attach it and to name the row in
/// an error.
/// </summary>
/// <param name="Line">The one-based worksheet row the picture came from.</param>
/// <param name="ProductUid">The product the picture is for.</param>
/// <param name="Image">The decoded, stored picture.</param>
[EditionFeature(Feature.ProductImportExport)]
public sealed record PreparedProductPicture(int Line, Guid ProductUid, StoredProductImage Image);

/// <summary>
/// Attaches decoded pictures to the products that already exist.
/// </summary>
[EditionFeature(Feature.ProductImportExport)]
public interface IProductPictureBatchWriter
{
    /// <summary>
    /// Stores every picture in <paramref name="batch"/> as its product's
    /// current one and reports the attach for each.
    /// </summary>
    /// <remarks>
    /// <paramref name="registerUid"/> is the register the pictures came from;
    /// <see langword="null"/> means none.
    /// </remarks>
    IReadOnlyList<PictureAttach> Write(
        Guid actorUid,
        Guid? registerUid,
        IReadOnlyList<PreparedProductPicture> batch);

    /// <summary>
    /// Whether other computers are registered; false unless an implementation
    /// says otherwise.
    /// </summary>
    bool OtherComputersRegistered() => false;
}
