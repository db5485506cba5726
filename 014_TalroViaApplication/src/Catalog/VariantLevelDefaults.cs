using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The prefill for a stock-keepable variant's replenishment half.
/// </summary>
[EditionFeature(Feature.CatalogManagement)]
public static class VariantLevelDefaults
{
    /// <summary>
    /// These are whole counts; the text properties below give the same values as invariant strings,
    /// for example "5", "1" and "10".
    /// </summary>
    public const int Minimum = 5;
    public const int ReorderPoint = 1;
    public const int ReorderQuantity = 10;

    /// <summary>
    /// The invariant decimal text: no thousands separators, no
    /// culture-sensitive digits.
    /// </summary>
    public static string MinimumText
    {
        get { return Minimum.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    public static string ReorderPointText
    {
        get { return ReorderPoint.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    public static string ReorderQuantityText
    {
        get { return ReorderQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }
}
