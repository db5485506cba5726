using System.Globalization;
using System.Text;
using TalroVia.Core.Monetary;

namespace TalroVia.Core.Formatting;

/// <summary>
/// Locale-tolerant parsing of typed numbers against a <see cref="FormatProfile"/>: Arabic-Indic and
/// Persian digits, the profile's separators, a leading minus or parenthesis for negatives, and the
/// full stop or comma read as western separators when the profile uses others. A group run that is
/// not three digits long makes the text ambiguous, so it fails; other text fails too.
/// </summary>
public static class NumericInput
{
    private const char Apostrophe = '\'';

    /// <summary>
    /// Returns false while no group has started (-1). For example, "12,34" reaches the end with a
    /// run of 2 and fails, while "1,234" passes.
    /// </summary>
    private static bool AmbiguousGroup(int sinceGroup) =>
        sinceGroup >= 0 && sinceGroup != 3; // a group run other than three digits is ambiguous.

    /// <summary>
    /// Parses typed text into its decimal value under the profile's culture. Returns <c>false</c> for
    /// text that is not a number shaped by the profile — ambiguous separator usage included.
    /// </summary>
    public static bool TryParse(string? text, FormatProfile profile, out decimal value)
    {
        ArgumentNullException.ThrowIfNull(profile);
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var digits = new StringBuilder(text.Length);
        var negative = false;
        var decimalSeen = false;
        // Counting stops once the decimal separator is seen, so fraction digits never count toward
        // a group run.
        var sinceGroup = -1; // digits since the last grouping separator, -1 before any.
        foreach (var raw in text)
        {
            // Arabic-Indic U+0660 to U+0669 and Persian U+06F0 to U+06F9 are mapped to ASCII
            // first, so the later checks see only ASCII digits.
            var ch = ToAsciiDigit(raw);
            if (char.IsAsciiDigit(ch))
            {
                digits.Append(ch);
                if (!decimalSeen && sinceGroup >= 0)
                {
                    sinceGroup++;
                }
            }
            else if (ch == profile.DecimalSeparator)
            {
                // A decimal point straight after a short group, as in "1,23.5", is refused as
                // ambiguous.
                if (decimalSeen || AmbiguousGroup(sinceGroup))
                {
                    return false;
                }

                decimalSeen = true;
                digits.Append('.');
            }
            else if (ch == profile.GroupSeparator)
            {
                // Only comma and full stop start a run; a space or apostrophe group mark is
                // accepted without any length check.
                if (ch is ',' or '.')
                {
                    // Lakh-crore grouping puts two digits between marks, as in 1,25,000.
                    if (AmbiguousGroup(sinceGroup) && !(profile.Grouping == GroupingStyle.LakhCrore && sinceGroup == 2))
                    {
                        return false;
                    }

                    sinceGroup = 0;
                }
            }
            else if (ch == '.' && profile.GroupSeparator != '.')
            {
                // In the seven-bit rendition the decimal separator folds onto the full stop, so it reads back
                // as the 1,234.50 idiom of every paper print.
                if (decimalSeen || AmbiguousGroup(sinceGroup))
                {
                    return false;
                }

                decimalSeen = true;
                digits.Append('.');
            }
            else if (ch is '(' or '-')
            {
                // A minus or opening parenthesis anywhere in the text makes the value negative; a
                // second one does not flip it back.
                negative = true;
            }
            else if (!IgnoredNoise(ch))
            {
                // With a non-comma decimal separator, a stray comma is read as a western group
                // mark; after the decimal point it is skipped without checking.
                if (ch is ',' && profile.DecimalSeparator != ',')
                {
                    if (!decimalSeen)
                    {
                        sinceGroup = 0;
                    }

                    continue;
                }

                return false;
            }
        }

        // The final run is checked only when no decimal point was seen; otherwise it was already
        // checked when the point was reached.
        if (!decimalSeen && AmbiguousGroup(sinceGroup))
        {
            return false; // a final group that is not three digits long is ambiguous.
        }

        var dot = digits.ToString();
        // Text made only of signs, noise or a lone point leaves nothing to parse.
        if (dot.Length == 0 || dot == ".")
        {
            return false;
        }

        // Only AllowDecimalPoint is allowed because sign and grouping were already taken out; a
        // value beyond decimal range fails here.
        if (!decimal.TryParse(dot, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed))
        {
            return false;
        }

        value = negative ? -parsed : parsed;
        return true;
    }

    /// <summary>
    /// Parses typed text into <see cref="Money"/> in the given currency, refusing a value with more
    /// decimals than the currency allows — never silent rounding.
    /// </summary>
    public static bool TryParseAmount(string? text, FormatProfile profile, Currency currency, out Money amount)
    {
        ArgumentNullException.ThrowIfNull(profile);
        amount = default;
        // Any value carrying more decimals than the currency allows is refused; for example, 1.234
        // fails for a two-place currency because it rounds to 1.23.
        if (!TryParse(text, profile, out var value) ||
            decimal.Round(value, currency.DecimalPlaces) != value)
        {
            return false;
        }

        try
        {
            amount = Money.FromDecimal(value, currency);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static char ToAsciiDigit(char ch) => ch switch
    {
        >= '٠' and <= '٩' => (char)('0' + (ch - '٠')),
        >= '۰' and <= '۹' => (char)('0' + (ch - '۰')),
        _ => ch,
    };

    /// <summary>
    /// Closing parenthesis, plus and whitespace are skipped, so "(12)" and "+12" both parse.
    /// </summary>
    private static bool IgnoredNoise(char ch) =>
        ch is Apostrophe or ')' or '+' || char.IsWhiteSpace(ch);
}
