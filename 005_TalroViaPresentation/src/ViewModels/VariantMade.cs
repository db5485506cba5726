using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What making a new variant attribute from the product form came to: the saved attribute (null
/// when it could not be saved), the values saved under it, the value names that could not be
/// saved, and whether the attempt was refused by the guard rather than failing to write.
/// </summary>
public sealed record VariantMade(
    ProductAttribute? Attribute,
    IReadOnlyList<ProductAttributeValue> Values,
    IReadOnlyList<string> Missed,
    bool Refused);
