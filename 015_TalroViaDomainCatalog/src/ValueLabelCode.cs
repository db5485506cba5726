using System.Text;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// A value's short identifier — the thing a shelf tag is scanned for.
/// </summary>
public static class ValueLabelCode
{
    /// <summary>Four characters — the fixed identifier length.</summary>
    public const int MaximumLength = 4;

    /// <summary>The collision suggestion tries at most this many alternatives.</summary>
    public const int Alternatives = 9;

    /// <summary>
    /// Normalises typed input: trims then uppercases invariantly.
    /// </summary>
    public static string Normalise(string? typed) => (typed ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Whether normalised input is acceptable: at most <see cref="MaximumLength"/> characters and no
    /// whitespace or control character.
    /// </summary>
    public static bool IsAcceptable(string normalised)
    {
        ArgumentNullException.ThrowIfNull(normalised);

        var characters = 0;
        // Counting is done in runes, not UTF-16 chars, so a character outside the BMP counts once
        // toward the four-character limit.
        foreach (var rune in normalised.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune)) return false;
            characters++;
        }
        // The empty string passes here, so callers that need a code must also check for a
        // non-empty value, as SuggestFrom does.
        return characters <= MaximumLength;
    }

    /// <summary>
    /// <paramref name="source"/> normalised into a code: whitespace and control characters dropped,
    /// the first <see cref="MaximumLength"/> characters kept. Empty when nothing remains.
    /// </summary>
    public static string Derive(string source)
    {
        var builder = new StringBuilder();
        var taken = 0;

        // Normalise maps null to empty, so a null source yields an empty code rather than
        // throwing.
        foreach (var rune in Normalise(source).EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune)) continue;

            builder.Append(rune);
            // Stopping at the fourth kept rune means a source like "XL Tall" becomes "XLTA", with
            // the space skipped.
            if (++taken == MaximumLength) break;
        }

        return builder.ToString();
    }

    /// <summary>
    /// The <paramref name="attempt"/>'th alternative for a code that failed uniqueness — the first
    /// three characters kept, the fourth replaced by <paramref name="attempt"/> (a digit 0–9).
    /// Attempt 0 IS <paramref name="derived"/>.
    /// </summary>
    public static string Alternative(string derived, int attempt)
    {
        ArgumentNullException.ThrowIfNull(derived);
        // Zero and negative attempts both return the derived code unchanged.
        if (attempt <= 0) return derived;

        var builder = new StringBuilder();
        var taken = 0;
        foreach (var rune in derived.EnumerateRunes())
        {
            // At most three runes are kept, so a derived code shorter than three keeps all of it,
            // and "AB" with attempt 2 becomes "AB2".
            if (taken == MaximumLength - 1) break;
            builder.Append(rune);
            taken++;
        }

        // The modulo keeps the suffix a single digit. Attempts above nine wrap around, so 10 gives
        // the same suffix as 0.
        return builder.Append((char)('0' + attempt % 10)).ToString();
    }

    /// <summary>
    /// <paramref name="valueCode"/> when it normalises to a non-empty, acceptable code; otherwise an
    /// empty string.
    /// </summary>
    public static string SuggestFrom(string valueCode)
    {
        var normalised = Normalise(valueCode);
        return normalised.Length > 0 && IsAcceptable(normalised) ? normalised : string.Empty;
    }
}
