using System;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// String keys for the dropdown picker's filter overlay.
/// </summary>
public static class PickerStringKeys
{
    /// <summary>The overlay's own heading.</summary>
    public static readonly ResourceKey FiltersHeading = ResourceKey.For("picker.filters.heading");

    /// <summary>The "in stock only" checkbox's own label.</summary>
    public static readonly ResourceKey FilterInStock = ResourceKey.For("picker.filters.in_stock");

    /// <summary>The overlay's reset row.</summary>
    public static readonly ResourceKey FiltersClear = ResourceKey.For("picker.filters.clear");

    /// <summary>A fetched page whose rows the active filters all rejected.</summary>
    public static readonly ResourceKey FilteredEmpty = ResourceKey.For("picker.filters.empty");

    /// <summary>The more-matches suffix.</summary>
    public static readonly ResourceKey MoreMatches = ResourceKey.For("picker.more");
}

/// <summary>
/// CLDR plural-category selection: one/other for en and ur, other for every
/// other language.
/// </summary>
public static class PluralRules
{
    /// <summary>
    /// Picks the plural category for a count. Only the language value "en" or "ur" is matched,
    /// exactly; a tag with a region, or any other language, always gets Other.
    /// </summary>
    public static PluralCategory Select(LanguageTag language, int count)
    {
        // Math.Abs(int.MinValue) throws OverflowException, so that value is mapped to int.MaxValue
        // first; either way the result is Other. Example: -1 gives 1, which is One in "en".
        var magnitude = count == int.MinValue ? int.MaxValue : Math.Abs(count);
        var category = language.Value switch
        {
            "en" or "ur" => magnitude == 1 ? PluralCategory.One : PluralCategory.Other,
            _ => PluralCategory.Other,
        };
        // Zero counts as Other, so "0 items" uses the plural form in English and Urdu.
        return category;
    }
}
