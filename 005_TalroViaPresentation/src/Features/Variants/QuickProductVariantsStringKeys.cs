using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Variants;

/// <summary>
/// Resource keys owned by the product variant engine.
/// </summary>
[EditionFeature(Feature.Variations)]
public static class QuickProductVariantsStringKeys
{
    // The Variations group panel on the New product page.
    public static readonly ResourceKey Hint = ResourceKey.For(
        "purchases.quick.np.variants.hint");

    /// <summary>
    /// The keys after the hint label the panel's link, variant count and an attribute with no
    /// values.
    /// </summary>
    public static readonly ResourceKey Link = ResourceKey.For(
        "purchases.quick.np.variants.link");

    public static readonly ResourceKey Count = ResourceKey.For(
        "purchases.quick.np.variants.count");

    public static readonly ResourceKey EmptyAttribute = ResourceKey.For(
        "purchases.quick.np.variants.v_empty");

    // Refusals, shown on the Variations panel.
    public static readonly ResourceKey TooMany = ResourceKey.For(
        "purchases.quick.np.variants.too_many");

    /// <summary>
    /// These refusals cover too many variants, variants not made, a disallowed action and a SKU
    /// already taken.
    /// </summary>
    public static readonly ResourceKey NotMade = ResourceKey.For(
        "purchases.quick.np.variants.not_made");

    public static readonly ResourceKey NotAllowed = ResourceKey.For(
        "purchases.quick.np.variants.not_allowed");

    public static readonly ResourceKey SkuTaken = ResourceKey.For(
        "purchases.quick.np.variants.sku_taken");
}
