using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Why the variant grid refused an edit to one of a parent's variants.
/// </summary>
[EditionFeature(Feature.Variants)]
public enum VariantGridRefusalReason
{
    /// <summary>
    /// Codes are explicit and start at one, so zero never reads as a real refusal.
    /// </summary>
    UnknownProduct = 1,
    NotUnderThisParent = 2,
    SkuTaken = 3,
    BelowMinimumSellingPrice = 4,
    LevelsNotPermitted = 5,
    AboveMrp = 6,
}
