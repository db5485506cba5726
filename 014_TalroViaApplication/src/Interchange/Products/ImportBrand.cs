using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>علامة تجارية للاستيراد.</summary>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ImportBrand(Guid Uid, string Name, bool IsArchived);
