using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.TradeIn;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Turns trade-in values into localised text.</summary>
[EditionFeature(Feature.TradeIn)]
public static class TradeInText {
    /// <summary>The localised name of a trade-in catalogue product, with its options when it has any.</summary>
    /// <param name="localiser">The localiser to resolve through; must not be null.</param>
    /// <param name="product">The product; must not be null.</param>
    /// <returns><c>{product} · {options}</c> for a variant, otherwise the product's own name.</returns>
    public static string ProductOf(ILocaliser localiser, TradeInProduct product) {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(product);
        // A variant is formatted with the "product" and "options" placeholders; a plain product's
        // name is returned as it is, without localising.
        return product.IsVariant
            ? localiser.Text(TradeInStringKeys.VariantName, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product.Name, ["options"] = product.Detail })
            : product.Name;
    }
}
