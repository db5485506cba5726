using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// What Delete Library Items is allowed to count as a product having been USED.
/// </summary>
[EditionFeature(Feature.JsonImportExport)]
public interface IProductUseProbe
{
    /// <summary>
    /// How each of these products has been used.
    /// </summary>
    IReadOnlyDictionary<Guid, ProductUse> UsesOf(IReadOnlyList<Guid> productUids);

    /// <summary>
    /// The products this shop has never once stocked or counted.
    /// </summary>
    IReadOnlySet<Guid> NeverStocked();
}
