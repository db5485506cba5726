using TalroVia.Application.Settings;
using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// The customer display's layout catalogue and the rule for resolving a stored choice.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public static class CustomerDisplayLayouts
{
    /// <summary>Every layout with its wire token, in the order a cashier meets the choice.</summary>
    public static readonly IReadOnlyList<(CustomerDisplayLayout Layout, string Token)> All =
    [
        (CustomerDisplayLayout.List, "list"),
        (CustomerDisplayLayout.Spotlight, "spotlight"),
        (CustomerDisplayLayout.Tiles, "tiles"),
        (CustomerDisplayLayout.Split, "split")
    ];

    /// <summary>
    /// The layout suggested for a business type, used when no layout was chosen.
    /// </summary>
    public static CustomerDisplayLayout SuggestedFor(BusinessType businessType) => businessType switch
    {
        BusinessType.Electronics or BusinessType.Computers or BusinessType.Appliances => CustomerDisplayLayout.Spotlight,
        BusinessType.Restaurant => CustomerDisplayLayout.Tiles,
        BusinessType.Pharmacy or BusinessType.Apparel or BusinessType.Shoes or BusinessType.Cosmetics => CustomerDisplayLayout.Split,
        _ => CustomerDisplayLayout.List
    };

    /// <summary>Resolves a stored token, falling back to <paramref name="businessType"/>'s suggestion.</summary>
    public static CustomerDisplayLayout Resolve(string? token, BusinessType businessType)
    {
        // The tokens are compared ordinally and are case-sensitive, so "List" is not matched and
        // falls through to the business-type suggestion. A null token never matches, so it takes
        // the suggestion too.
        foreach (var (layout, layoutToken) in All)
        {
            if (string.Equals(layoutToken, token, StringComparison.Ordinal))
            {
                return layout;
            }
        }

        // An unrecognized or empty token is treated as "no layout chosen" rather than as an error.
        // A business type that is not listed in the suggestion table gets the List layout.
        return SuggestedFor(businessType);
    }
}
