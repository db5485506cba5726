using TalroVia.Core.Monetary;

namespace TalroVia.Core.Formatting;

/// <summary>
/// An amount written out as words — the cheque, bill or receipt form where the number alone is the
/// thing a fraudster changes.
/// <para>
/// Pure and culture-independent: the vocabulary arrives as a <see cref="NumeralWords"/> bundle, the
/// grouping as a <see cref="FormatProfile"/>. The method never reaches for a source of culture on its
/// own.
/// </para>
/// </summary>
public static class AmountInWords
{
    /// <summary>
    /// Enough groups for any amount a <c>long</c> can express in either grouping system.
    /// </summary>
    private const int MaximumGroups = 16;

    /// <summary>
    /// Renders <paramref name="amount"/> in words, or returns <c>null</c> when the bundle is not for
    /// this profile's currency or cannot express its subunits — a wrong-currency bundle must not
    /// produce plausible words for the wrong money, and an under-expressing one would silently
    /// truncate the printed sum.
    /// <para>
    /// The result is rounded to <see cref="FormatProfile.DisplayDecimals"/>, using the profile's own
    /// declared <see cref="RoundingMode"/>, so the figure the customer reads is the figure the receipt
    /// prints.
    /// </para>
    /// </summary>
    public static string? Of(Money amount, FormatProfile profile, NumeralWords words)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(words);

        // The bundle is checked against the *profile's* currency, compared ordinally: a case-only
        // difference is still a different currency.
        if (!string.Equals(
            profile.Currency.IsSpecified ? profile.Currency.Code : string.Empty,
            words.CurrencyCode,
            StringComparison.Ordinal))
        {
            return null;
        }

        // Clamped to 0..4 because SubunitFactor has no factor beyond 10,000.
        var decimals = Math.Clamp(profile.DisplayDecimals, 0, 4);
        // A bundle with fewer subunit decimals than shown would drop digits, so it is refused
        // rather than truncated.
        if (decimals > words.SubunitDecimals)
        {
            return null;
        }

        // Rounded on the *decimal*, before it becomes minor units.
        var rounded = decimal.Round(
            amount.ToDecimal(),
            decimals,
            profile.Rounding == RoundingMode.ToEven ? MidpointRounding.ToEven : MidpointRounding.AwayFromZero);

        var negative = rounded < 0;
        var magnitude = negative ? -rounded : rounded;

        var integer = decimal.Truncate(magnitude);
        var fraction = magnitude - integer;

        var longInteger = (long)integer;
        // Scaled by the bundle's subunit decimals, not the displayed ones: 12.34 with a 3-decimal
        // bundle yields 340.
        var longFraction = (int)(fraction * SubunitFactor(words.SubunitDecimals));

        // Scale words are picked to match the grouping, since lakh-crore groups by hundreds after
        // the first thousand.
        var scales = profile.Grouping == GroupingStyle.LakhCrore ? words.SouthAsianScales : words.WesternScales;
        var builder = new System.Text.StringBuilder(96);

        if (negative)
        {
            builder.Append(words.Minus).Append(' ');
        }

        builder.Append(words.Currency).Append(' ');

        // Any failure drops the whole result; a partial sentence is never returned.
        if (!TryAppendNumber(builder, longInteger, profile.Grouping, scales, words))
        {
            return null;
        }

        // A zero fraction writes no "and ... subunit" clause: 5.00 reads as "five ... only".
        if (longFraction != 0)
        {
            builder.Append(' ').Append(words.And).Append(' ');
            if (!TryAppendNumber(builder, longFraction, profile.Grouping, scales, words))
            {
                return null;
            }

            builder.Append(' ').Append(words.Subunit);
        }

        builder.Append(' ').Append(words.Only);
        return builder.ToString();
    }

    private static int SubunitFactor(int decimals) => decimals switch
    {
        0 => 1,
        1 => 10,
        2 => 100,
        3 => 1000,
        _ => 10_000,
    };

    /// <summary>
    /// Spells a non-negative whole number, splitting it into <paramref name="grouping"/>-sized
    /// groups with a scale word between each.
    /// <para>
    /// Returns <c>false</c> when the value needs a scale the bundle does not name.
    /// </para>
    /// </summary>
    private static bool TryAppendNumber(
        System.Text.StringBuilder builder,
        long value,
        GroupingStyle grouping,
        IReadOnlyList<string> scales,
        NumeralWords words)
    {
        if (value == 0)
        {
            // Zero is written as Numbers[0] alone, with no scale word.
            builder.Append(words.Numbers[0]);
            return true;
        }

        // Least-significant group first, written out most-significant first below.
        Span<int> groups = stackalloc int[MaximumGroups];
        var count = 0;
        var remaining = value;
        // The lowest group is always three digits, in either grouping style.
        groups[count++] = (int)(remaining % 1000);
        remaining /= 1000;

        // Example: 12,345,678 under lakh-crore splits to groups 678, 45, 23 (1,23,45,678); Western
        // splits to 678, 345, 12.
        var groupSpan = grouping == GroupingStyle.LakhCrore ? 100 : 1000;
        while (remaining > 0)
        {
            if (count == MaximumGroups)
            {
                return false;
            }

            groups[count++] = (int)(remaining % groupSpan);
            remaining /= groupSpan;
        }

        // Group i above zero needs scales[i-1], so count groups need count-1 scale words.
        if (count - 1 > scales.Count)
        {
            return false;
        }

        var wroteGroup = false;
        for (var group = count - 1; group >= 0; group--)
        {
            var chunk = groups[group];

            // Zero groups are omitted entirely — including their scale word, because "one thousand
            // zero rupees" is wrong where "one thousand rupees" is right.
            if (chunk == 0)
            {
                continue;
            }

            if (wroteGroup)
            {
                builder.Append(' ');
            }

            AppendGroup(builder, chunk, words);

            if (group > 0)
            {
                // Scale index is one less than the group index, since the lowest group carries no
                // scale word.
                builder.Append(' ').Append(scales[group - 1]);
            }

            wroteGroup = true;
        }

        return true;
    }

    /// <summary>
    /// Spells one group in 0..999: the hundreds word, then the remainder below a hundred as a single
    /// numeral word.
    /// </summary>
    private static void AppendGroup(System.Text.StringBuilder builder, int group, NumeralWords words)
    {
        if (group >= 100)
        {
            // Numbers must hold a word for every value 0..99; the remainder below a hundred is a
            // single lookup.
            builder.Append(words.Numbers[group / 100]).Append(' ').Append(words.Hundred);

            var rest = group % 100;
            if (rest != 0)
            {
                builder.Append(' ').Append(words.Numbers[rest]);
            }
        }
        else
        {
            builder.Append(words.Numbers[group]);
        }
    }
}
