namespace TalroVia.Presentation.Localisation;

/// <summary>String keys for the Sales browse window's own voice.</summary>
public static class SalesBrowseStringKeys
{
    /// <summary>
    /// This key uses a hyphen, not an underscore, and the resource entry must match it exactly.
    /// </summary>
    public static readonly ResourceKey NoMatch = ResourceKey.For("sales.browse.no-match");
}
