using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Catalog;

/// <summary>
/// How one physical parent unit is split across distinct child variants.
/// </summary>
[EditionFeature(Feature.VariantTree)]
public readonly record struct VariantStockShare(Guid VariantUid, Quantity Quantity);

/// <summary>
/// Describes a request to share one parent unit's stock at a location among variants; each share
/// names a target variant and its quantity.
/// </summary>
[EditionFeature(Feature.VariantTree)]
public sealed record VariantStockSplit(
    Guid ParentUid,
    Guid LocationUid,
    Guid UserUid,
    Guid? RegisterUid,
    IReadOnlyList<VariantStockShare> Shares);

/// <summary>
/// Thrown when a stock split is refused.
/// </summary>
[EditionFeature(Feature.VariantTree)]
public sealed class VariantStockSplitRefusedException(string message) : Exception(message);
