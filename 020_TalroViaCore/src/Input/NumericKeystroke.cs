using System;
using TalroVia.Core.Formatting;

namespace TalroVia.Core.Input;

    /// <summary>
    /// An entry of a cash amount or a count as it types, checked against a
    /// <see cref="FormatProfile"/> and a <see cref="NumericShape"/> before the
    /// character is added.
    /// </summary>
    /// <description>
    /// The caller examines the edit before applying it, so that a miskey is
    /// something the box declines to show rather than something that has to be
    /// cleaned up afterwards.
    /// </description>
public static class NumericKeystroke
{
    /// <summary>
    /// Whether the text is acceptable in its present state.
    /// </summary>
    /// <description>
    /// Only the state of the edit taken at the instant it is proposed is examined.
    /// </description>
    public static bool Accepts(
        string proposed,
        FormatProfile profile,
        NumericShape shape)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(shape);

        var whole = 0;
        var places = 0;
        var afterDecimal = false;
        var afterGroup = false;

        for (var i = 0; i < proposed.Length; i++)
        {
            var c = proposed[i];

            // Digit counts include digits from other scripts, since InputText.IsDigit is tested
            // here and not an ASCII check.
            if (InputText.IsDigit(c))
            {
                afterGroup = false;
                if (afterDecimal ?
                    ++places > shape.DecimalPlaces :
                    ++whole > shape.MaximumWholeDigits)
                {
                    return false;
                }
            } else if (c == '-') {
                // A minus is allowed only as the first character, so "-" on its own is accepted as
                // a number still being typed.
                if (!shape.AllowNegative || i != 0)
                {
                    return false;
                }
            } else if (IsDecimalSeparator(c, profile)) {
                if (afterDecimal || shape.DecimalPlaces == 0)
                {
                    return false;
                }
                afterDecimal = true;
                afterGroup = false;
            } else if (IsGroupSeparator(c, profile)) {
                // A group separator needs a whole digit before it and cannot repeat, so ",5" and
                // "1,,2" are refused, but a trailing "1," is allowed while typing.
                if ((afterDecimal || whole == 0) || afterGroup)
                {
                    return false;
                }
                afterGroup = true;
            } else {
                return false;
            }
        }

        // An empty or partial state such as "1." is accepted, since only completed input is
        // checked elsewhere.
        return true;
    }

    /// <summary>
    /// Whether the character stands for the decimal separator in the profile.
    /// </summary>
    /// <description>
    /// A full stop is also taken as one where the profile does not
    /// use it to group a number.
    /// </description>
    public static bool IsDecimalSeparator(char c, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Where the profile groups with something else, "." also counts as a decimal, so "12.5" is
        // read as twelve and a half under a comma-decimal profile.
        return c == profile.DecimalSeparator ||
            c == '.' && profile.GroupSeparator != '.';
    }

    /// <summary>
    /// Whether the key groups thousands rather than ending the number.
    /// </summary>
    /// <description>
    /// A single quote is taken as one, and so is a comma where the profile
    /// does not use it as the decimal separator.
    /// </description>
    public static bool IsGroupSeparator(char c, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Decimal reading wins over grouping, so a character can never be both.
        return !IsDecimalSeparator(c, profile) && (
            c == profile.GroupSeparator ||
            c == ',' && profile.DecimalSeparator != ',' ||
            c == '\'');
    }
}
