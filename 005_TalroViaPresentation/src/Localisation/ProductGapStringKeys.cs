namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The words the incomplete-products watch names a gap by - <c>devices.incomplete.gap_*</c>,
/// and the only keys the list names every one of its rows with, so none of them
/// belongs to the word <c>devices.incomplete.*</c> was periodically to drop. Names the
/// priced list's own gaps, its categories and its tax groups. The headline's words ride
/// the <c>devices.incomplete.*</c> keys. English stays the last-resort fallback, in the
/// resource strings file.
/// </summary>
public static class ProductGapStringKeys
{
    /// <summary>"no category"</summary>
    public static readonly ResourceKey GapCategory = ResourceKey.For("devices.incomplete.gap_category");

    /// <summary>"no tax grouping"</summary>
    public static readonly ResourceKey GapTax = ResourceKey.For("devices.incomplete.gap_tax");

    /// <summary>"no price"</summary>
    public static readonly ResourceKey GapPrice = ResourceKey.For("devices.incomplete.gap_price");

    /// <summary>The comma a list of gaps runs with.</summary>
    public static readonly ResourceKey GapSeparator = ResourceKey.For("devices.incomplete.gap_separator");

    /// <summary>The and a two-item list runs on.</summary>
    public static readonly ResourceKey GapAnd = ResourceKey.For("devices.incomplete.gap_and");
}
