/*
 * Holds one resource key, whose string uses hyphens rather than underscores.
 */
namespace TalroVia.Presentation.Localisation;

public static class GroupPriceStringKeys
{
    public static readonly ResourceKey CartSetForGroup = ResourceKey.For("group-prices.cart.set-for-group");
}
