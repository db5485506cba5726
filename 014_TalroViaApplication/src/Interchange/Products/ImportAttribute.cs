using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>قيمة خيار سمة للاستيراد.</summary>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ImportAttributeValue(Guid Uid, string Name);

/// <summary>سمة (خيار) للاستيراد.</summary>
[EditionFeature(Feature.ProductCatalog)]
public sealed record ImportAttribute(Guid Uid, string Name, IReadOnlyList<ImportAttributeValue> Values);
