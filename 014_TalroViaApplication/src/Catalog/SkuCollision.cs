using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Another live Product already owns a Sku that a generated child wants.
/// </summary>
[EditionFeature(Feature.VariantTree)]
public readonly record struct SkuCollision(string Sku, Guid HeldBy, string HeldByName);
