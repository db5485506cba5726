using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

// The shape of a Quick Variants tick: an attribute and the values ticked for it.
[EditionFeature(Feature.Pro)]
public sealed record QuickVariantAxis(ProductAttribute Attribute, IReadOnlyList<ProductAttributeValue> Values);

/// <summary>
/// Excluded holds whole coordinate lists, one per opted-out cell. The barcode and stock maps are
/// keyed by variant key; null means none were given, and keys absent from them take no barcode or
/// stock. BarcodePrefix matters only when IssueBarcodes is true.
/// </summary>
[EditionFeature(Feature.Pro)]
public sealed record GenerateVariantsRequest(
    Guid ParentUid,
    /// <summary>Every axis the builder put on the table, in builder order.</summary>
    IReadOnlyList<AttributeChoice> Chosen,
    /// <summary>Cells the operator opted out of — never generated.</summary>
    IReadOnlyList<IReadOnlyList<VariantCoordinate>> Excluded,
    /// <summary>The SKU pattern as typed.</summary>
    string SkuPattern,
    /// <summary>Whether the generated variants get barcodes. Off by default.</summary>
    bool IssueBarcodes = false,
    /// <summary>The optional type prefix of the barcode scheme. Empty when none is used.</summary>
    string BarcodePrefix = "",
    /// <summary>Barcodes given per variant key, if any.</summary>
    IReadOnlyDictionary<string, string>? BarcodesByKey = null,
    /// <summary>Starting stock given per variant key, if any.</summary>
    IReadOnlyDictionary<string, decimal>? StockByKey = null);

/// <summary>What generating the grid did — shaped for "N variants created, M already
/// present" and a named refusal when the SKU pattern collides.</summary>
[EditionFeature(Feature.Pro)]
public readonly record struct VariantOutcome(
    CatalogEditVerdict Verdict,
    int Created,
    int AlreadyPresent,
    IReadOnlyList<SkuCollision> CollidingSkus,
    /// <summary>How many of the just-created variants got a barcode.</summary>
    int BarcodesIssued = 0,
    bool StockLeftForWantOfAdjust = false)
{
    /// <summary>
    /// The empty result: applied, nothing created or present, no collisions, no barcodes, stock not
    /// left over. Shared as one instance, safe because the struct and its empty array are never
    /// written.
    /// </summary>
    public static VariantOutcome Nothing { get; } =
        new(CatalogEditVerdict.Applied, 0, 0, Array.Empty<SkuCollision>());
}

/// <summary>What landed on the table from a Quick Variants tick.</summary>
[EditionFeature(Feature.Pro)]
public readonly record struct QuickVariantsOutcome(QuickVariantsVerdict Verdict, int Created = 0, string CollidingSku = "", string HeldByName = "");
