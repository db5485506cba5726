using System.Globalization;
using System.Text;
using Editions = TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// The one comparison-and-normalisation key every finder in this workbook uses, so uploading the template back is insensitive to case,
/// whitespace, and composed-versus-decomposed accents. The value is normalised to form KC and lower-cased, left-over non-spacing marks and the
/// zero-width joiner and non-joiner are removed, and each run of whitespace is collapsed to one space, trimmed.
/// </summary>
[Editions.EditionFeature(Editions.Feature.ProductImport)]
public static class ImportText
{
    /// <summary>The folded comparison key for <paramref name="value"/>.</summary>
    public static string Fold(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length == 0)
        {
            return string.Empty;
        }

        // Form KC first turns compatibility forms into their plain letters and composes accents,
        // so the mark check below only sees marks that did not compose.
        string normalized = value.Normalize(NormalizationForm.FormKC);
        StringBuilder builder = new(normalized.Length);
        bool pendingSpace = false;
        foreach (char character in normalized)
        {
            // The zero-width joiner and non-joiner are dropped so text pasted with them still
            // matches text typed without them.
            if (character is '\u200C' or '\u200D')
            {
                continue;
            }

            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsWhiteSpace(character))
            {
                // Whitespace before the first kept character never sets the flag, and trailing
                // whitespace never flushes it, so the result is trimmed; e.g. "  A \t B " folds to
                // "a b".
                pendingSpace |= builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(char.ToLowerInvariant(character));
        }

        return builder.ToString();
    }
}
