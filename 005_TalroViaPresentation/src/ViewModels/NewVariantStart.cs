using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Starting levels and, optionally, prices for a new variant.
/// </summary>
[EditionFeature(Feature.Variants)]
public readonly record struct NewVariantStart(
    string Minimum,
    string ReorderPoint,
    string ReorderQuantity,
    string? Price = null,
    string? Cost = null,
    string? MinPrice = null);

/// <summary>
/// An attribute name and label code the clerk is adding.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed record NewAttributeToken(string Name, string LabelCode);
