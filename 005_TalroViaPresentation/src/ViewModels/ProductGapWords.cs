using System.Collections.Generic;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Joins the missing parts of a product with the shell's own words.
/// </summary>
/// <remarks>
/// The join words come from the localiser, so the sentence is formed in
/// the language that is on screen.
/// </remarks>
public static class ProductGapWords
{
    /// <summary>
    /// Joins the missing parts of a product, naming every one of them.
    /// </summary>
    /// <param name="localiser">The localiser.</param>
    /// <param name="gaps">The missing parts.</param>
    /// <param name="andText">
    /// True when exactly two gaps are joined with "and" rather than a
    /// separator. Any other number of gaps always takes the separator.
    /// </param>
    /// <returns>
    /// The gaps joined in the current language.
    /// </returns>
    public static string OfProduct(ILocaliser localiser, ProductGaps gaps, bool andText = false)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        List<string> parts = [];

        // Order is fixed as category, tax, price, whatever order the flags were set in; with no
        // gaps the result is an empty string.
        if (gaps.HasFlag(ProductGaps.Category))
        {
            parts.Add(localiser.Text(ProductGapStringKeys.GapCategory));
        }

        if (gaps.HasFlag(ProductGaps.SalesTax))
        {
            parts.Add(localiser.Text(ProductGapStringKeys.GapTax));
        }

        if (gaps.HasFlag(ProductGaps.Price))
        {
            parts.Add(localiser.Text(ProductGapStringKeys.GapPrice));
        }

        // The "and" form applies only when exactly two flags are set and the caller asks for it;
        // three gaps still take the separator, so the phrase never reads "a and b and c".
        if (parts.Count == 2 && andText)
        {
            // The template receives the two parts as "first" and "second", so each language places
            // "and" where its own grammar needs.
            return localiser.Text(
                ProductGapStringKeys.GapAnd,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["first"] = parts[0],
                    ["second"] = parts[1],
                });
        }

        return string.Join(
            localiser.Text(ProductGapStringKeys.GapSeparator),
            parts);
    }
}
