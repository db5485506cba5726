using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The two ways the by-product report is fixed and re-cut into a different one. Here rather
/// than on either side, because the front end offers the variants and only this file says what
/// each one is. Lower case, like the other vocabulary words this editor files.
/// </summary>
[EditionFeature(Feature.InventoryStock)]
public static class SalesVariants
{
    /// <summary>
    /// Compared as stored words, so the casing must stay lower case on both sides.
    /// </summary>
    public const string Category = "category";
    public const string Brand = "brand";
}
