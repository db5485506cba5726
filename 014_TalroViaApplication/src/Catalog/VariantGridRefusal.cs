using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

/// <summary>One variant row the grid could not save, by name, and why.</summary>
/// <param name="ProductUid">The variant the row edits.</param>
/// <param name="ProductName">The variant's name, empty when it is unknown.</param>
/// <param name="Reason">Why the row was refused.</param>
/// <param name="ConflictingName">For a taken SKU, the product or SKU it clashes with.</param>
[EditionFeature(Feature.Variants)]
public sealed record VariantGridRefusal(
    Guid ProductUid,
    string ProductName,
    VariantGridRefusalReason Reason,
    string ConflictingName = "");
