using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>منتج موجود بالفعل.</summary>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ImportExistingProduct(
    Guid Uid, string Name, bool IsVariant, string Unit, string Sku);
