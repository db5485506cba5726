using System.Globalization;

namespace TalroVia.Core.Quantities;

/// <summary>
/// Operator entry for a quantity: what a numeric keystroke field may contain while it is being typed, and
/// whether a finished entry is accepted.
/// </summary>
/// <remarks>
/// The rule follows the shipped entry field's pattern <c>^\d*\.?\d{0,6}$</c>, with the unit's own decimal
/// places in place of the fixed six and a cap on whole digits.
/// </remarks>
public static class QuantityInput
{
    /// <summary>The most whole digits an entry may carry before the decimal point.</summary>
    public const int MaximumWholeDigits = 9;

    /// <summary>
    /// Whether <paramref name="proposed"/> is a completion of a quantity entry allowing
    /// <paramref name="decimalPlaces"/> after the dot: empty, digits with at most
    /// <see cref="MaximumWholeDigits"/> whole, and at most <paramref name="decimalPlaces"/> after one dot. The
    /// regex is the shipped <c>^\d*\.?\d{0,6}$</c> with <c>{0,places}</c> and a whole-number cap carried in from
    /// the spec, because the unit's own precision belongs here rather than in a highlighted constant.
    /// </summary>
    public static bool Accepts(string proposed, int decimalPlaces)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        ArgumentOutOfRangeException.ThrowIfNegative(decimalPlaces);

        // Empty is accepted so the operator can clear the field while typing; TryParse still
        // refuses it on submit.
        if (proposed.Length == 0)
        {
            return true;
        }

        int whole = 0;
        int fractional = 0;
        bool afterDot = false;

        foreach (char character in proposed)
        {
            if (character == '.')
            {
                // A unit with zero places takes no dot at all, and a second dot is always refused.
                if (afterDot || decimalPlaces == 0)
                {
                    return false;
                }

                afterDot = true;
                continue;
            }

            // char.IsAsciiDigit refuses signs, spaces, grouping separators and non-ASCII digits,
            // so a negative value can never be typed here.
            if (!char.IsAsciiDigit(character))
            {
                return false;
            }

            if (afterDot)
            {
                // Example: at two places "1.25" is accepted and "1.255" is refused at the third
                // fractional digit.
                if (++fractional > decimalPlaces)
                {
                    return false;
                }
            }
            else if (++whole > MaximumWholeDigits)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Parses a finished entry if and only if it is accepted at <paramref name="decimalPlaces"/> AND strictly positive (submit requires a strictly positive quantity). Culture invariant. `false` is a rejection, not a gap.</summary>
    public static bool TryParse(string text, int decimalPlaces, out decimal value)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfNegative(decimalPlaces);

        value = default;

        if (!Accepts(text, decimalPlaces))
        {
            return false;
        }

        // With Accepts passed, the text is digits with an optional dot, so this parse can fail
        // only on inputs such as "." alone.
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal parsed))
        {
            return false;
        }

        // Entries like "0", "0.00" or "." parsed as zero are refused, because submitting needs a
        // strictly positive amount.
        if (parsed <= 0)
        {
            return false;
        }

        value = parsed;
        return true;
    }
}
