using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>What one row of the attribute-value list says: how many variant names a value appears in, including an archived one.</summary>
[EditionFeature(Feature.ProductVariants)]
public readonly record struct AttributeValueUsage(ProductAttributeValue Value, int Variants);
