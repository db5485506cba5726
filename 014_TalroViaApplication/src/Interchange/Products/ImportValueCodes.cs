using System.Globalization;
using System.Text;
using Editions = TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Suggested codes for the blank attribute-value cells. A suggestion is the upper-cased letters and digits of the name, cut to
/// <see cref="SuggestedCodeLength"/>, or the fallback when the name has none; if it is already taken, a number is appended until it is not.
/// </summary>
[Editions.EditionFeature(Editions.Feature.ProductImport)]
public static class ImportValueCodes
{
    /// <summary>The most characters taken from the name for a suggestion.</summary>
    public const int SuggestedCodeLength = 8;

    /// <summary>A suggestion for <paramref name="name"/>, distinct from everything already in <paramref name="taken"/>, and added to it.</summary>
    public static string SuggestFor(string name, string fallback, ISet<string> taken)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(fallback);
        ArgumentNullException.ThrowIfNull(taken);

        StringBuilder builder = new();
        foreach (char character in name.Trim())
        {
            // Only ASCII letters and digits count, so an accented or non-Latin name yields an
            // empty suggestion and falls back.
            if ((character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || character is >= '0' and <= '9')
            {
                builder.Append(char.ToUpperInvariant(character));
                if (builder.Length == SuggestedCodeLength)
                {
                    break;
                }
            }
        }

        // The fallback is used as given, neither upper-cased nor cut to length.
        string suggestion = builder.Length == 0 ? fallback : builder.ToString();
        string candidate = suggestion;
        int suffix = 2;
        // Add both tests and reserves the candidate, so later calls in one batch never get the
        // same code; e.g. with "RED" taken, "Red" gives "RED2", then "RED3".
        while (!taken.Add(candidate))
        {
            // The number is appended after the cut, so a suffixed code can run past eight
            // characters.
            candidate = suggestion + suffix.ToString(CultureInfo.InvariantCulture);
            suffix++;
        }

        return candidate;
    }
}
