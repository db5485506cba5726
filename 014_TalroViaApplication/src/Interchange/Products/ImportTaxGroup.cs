using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>مجموعة ضريبية للاستيراد.</summary>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ImportTaxGroup(Guid Uid, string Code, string Name, bool IsAdopted);
