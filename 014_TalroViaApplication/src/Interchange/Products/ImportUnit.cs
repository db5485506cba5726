using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>مقياس قياس للاستيراد.</summary>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ImportUnit(
    string Code, int DecimalPlaces, bool IsArchived,
    string Abbreviation = "", string Name = "");
