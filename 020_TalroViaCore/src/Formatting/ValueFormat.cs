using System.Buffers;
using System.Globalization;
using System.Text;

using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;

namespace TalroVia.Core.Formatting;

/// <summary>
/// The central value formatters for money, quantities, counts, dates, times, and
/// codes shown to a person. Every formatter is deterministic: the separators,
/// grouping, digits and clock come from the profile, never from the machine it
/// runs on.
///
/// Latin digits become the Eastern Arabic-Indic digits U+0660 through U+0669 when
/// the profile asks for them. Digits from any other script pass through unchanged.
/// </summary>
public static class ValueFormat
{
    // U+0660, Arabic-Indic zero. The digits run from here up through U+0669, one code point to one digit.
    private const char ArabicIndicZero = '\u0660';

    /// <summary>A date pattern that always parses, for a fault in the configured one.</summary>
    private const string FallbackDatePattern = "yyyy-MM-dd";

    /// <summary>The amount with the currency decoration.</summary>
    public static string Amount(Money amount, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Decorate(AmountPlain(amount, profile), amount.IsNegative, profile);
    }

    /// <summary>The amount without its currency decoration, to keep the column narrow.</summary>
    public static string AmountPlain(Money amount, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Number(amount.ToDecimal(), profile.DisplayDecimals, trimFraction: false, profile);
    }

    /// <summary>A quantity in the profile's rule, with the unit code set as written.</summary>
    public static string Quantity(Quantity quantity, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return QuantityPlain(quantity, profile) + " " + quantity.Unit.Code;
    }

    /// <summary>A quantity without its unit, with trailing zeros trimmed and the same grouping as the amount.</summary>
    public static string QuantityPlain(Quantity quantity, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Number(quantity.ToDecimal(), quantity.Unit.DecimalPlaces, trimFraction: true, profile);
    }

    /// <summary>A whole count in the profile's rule.</summary>
    public static string Count(long value, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Number(value, 0, trimFraction: false, profile);
    }

    /// <summary>A plain number in the profile's rule, to at most the given decimals, with trailing zeros trimmed.</summary>
    public static string Number(decimal value, int maximumDecimals, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Number(value, maximumDecimals, trimFraction: true, profile);
    }

    /// <summary>A fraction-of-one value shown as a percentage.</summary>
    public static string Percent(decimal fraction, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Number(fraction * 100m, 4, trimFraction: true, profile) + "%";
    }

    /// <summary>
    /// What an editable field shows for an amount: the profile's separators, rounding, and digits, with no
    /// grouping, to four decimals with trailing zeros trimmed.
    /// </summary>
    public static string Editable(Money amount, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Number(amount.ToDecimal(), 4, trimFraction: true, Ungrouped(profile));
    }

    /// <summary>What an editable field shows for a quantity, with no grouping and trailing zeros trimmed.</summary>
    public static string Editable(Quantity quantity, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Number(quantity.ToDecimal(), 6, trimFraction: true, Ungrouped(profile));
    }

    /// <summary>A code, barcode, or document number: opaque text, shown exactly as it was typed.</summary>
    public static string Identifier(string identifier)
    {
        return identifier;
    }

    /// <summary>
    /// An amount as a machine writes it: the invariant culture's '.' decimal, no grouping, Latin digits, and
    /// at most four decimals. Person-facing screens keep <see cref="Amount"/>.
    /// </summary>
    public static string Machine(Money amount)
    {
        return amount.ToDecimal().ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>A quantity as a machine writes it: invariant '.', no grouping, no localized digits.</summary>
    public static string Machine(Quantity quantity)
    {
        return quantity.ToDecimal().ToString("0.######", CultureInfo.InvariantCulture);
    }

    /// <summary>A business date as a person reads it: in the profile's pattern and digits, with its month in its own language.</summary>
    public static string DateOf(DateTimeOffset instant, BusinessTimeZone zone, FormatProfile profile, CalendarNames names = null)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(profile);
        return Localise(Pattern(zone.ToBusinessLocal(instant).DateTime, profile.DatePattern, names), profile);
    }

    /// <summary>A moment that is already a business calendar day, with no business zone to apply.</summary>
    public static string BusinessDate(DateOnly day, FormatProfile profile, CalendarNames names = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Localise(Pattern(day.ToDateTime(TimeOnly.MinValue), profile.DatePattern, names), profile);
    }

    /// <summary>A moment as a clock reads it, in the profile's twelve- or twenty-four-hour form, in the business zone.</summary>
    public static string TimeOf(DateTimeOffset instant, BusinessTimeZone zone, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(profile);
        return LocalTime(zone.ToBusinessLocal(instant), profile);
    }

    /// <summary>A moment that has already been resolved to the business zone's offset and is shown only as its clock.</summary>
    public static string LocalTime(DateTimeOffset businessLocal, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // The invariant culture supplies the latin AM / PM designators, so the pattern is localised afterwards
        // rather than letting the machine language's designators through.
        string pattern = profile.TwelveHourClock ? "h:mm tt" : "HH:mm";
        // "tt" under the invariant culture gives "AM" or "PM", which TimeInput reads back
        // case-insensitively.
        return Localise(businessLocal.ToString(pattern, CultureInfo.InvariantCulture), profile);
    }

    /// <summary>A moment as a person reads it: the date, then the time.</summary>
    public static string DateAndTime(DateTimeOffset instant, BusinessTimeZone zone, FormatProfile profile, CalendarNames names = null) =>
        DateOf(instant, zone, profile, names) + " " + TimeOf(instant, zone, profile);

    /// <summary>
    /// A moment as a clock face reads it: the day, then the time down to the second, in the profile's
    /// date pattern, digits, and clock form. Separate from <see cref="DateAndTime"/>, which does not carry seconds.
    /// </summary>
    public static string ClockReading(DateTimeOffset instant, BusinessTimeZone zone, FormatProfile profile, CalendarNames names = null)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(profile);
        string pattern = profile.TwelveHourClock ? "h:mm:ss tt" : "HH:mm:ss";
        string clock = Localise(zone.ToBusinessLocal(instant).ToString(pattern, CultureInfo.InvariantCulture), profile);
        return DateOf(instant, zone, profile, names) + " " + clock;
    }

    private static string Pattern(DateTime value, string pattern, CalendarNames names)
    {
        // Month and weekday names come from the given language, English by default; an empty pattern or a
        // pattern the framework rejects falls back to the fixed one.
        IFormatProvider provider = (names ?? CalendarNames.English).FormatInfo;
        // An empty pattern would mean the framework's general format, so the fixed pattern is used
        // instead.
        if (pattern.Length == 0)
        {
            return value.ToString(FallbackDatePattern, provider);
        }

        try
        {
            return value.ToString(pattern, provider);
        }
        catch (FormatException)
        {
            return value.ToString(FallbackDatePattern, provider);
        }
    }

    /// <summary>The profile with grouping turned off, for editable fields.</summary>
    private static FormatProfile Ungrouped(FormatProfile profile) => profile with { GroupSeparator = '\0' };

    /// <summary>
    /// Formats a number: rounded to the given decimals, grouped whole digits, the fraction, then localised
    /// digits, and finally the negative form.
    /// </summary>
    private static string Number(decimal value, int decimals, bool trimFraction, FormatProfile profile)
    {
        // The decimals are kept within what decimal rounding accepts, so the quantity editor's 6
        // gets 6.
        int limit = Math.Clamp(decimals, 0, 28);
        decimal rounded = Math.Round(value, limit, profile.Rounding == RoundingMode.ToEven ? MidpointRounding.ToEven : MidpointRounding.AwayFromZero);
        // The sign is taken after rounding, so -0.004 at two decimals prints as "0.00", with no
        // minus sign or parentheses.
        bool negative = rounded < 0;
        decimal magnitude = negative ? -rounded : rounded;

        // The invariant "F" form always writes '.' and never groups, so the split below can rely
        // on both.
        string plain = magnitude.ToString("F" + limit.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        int point = plain.IndexOf('.', StringComparison.Ordinal);
        string whole = point < 0 ? plain : plain[..point];
        string fraction = point < 0 ? string.Empty : plain[(point + 1)..];
        if (trimFraction)
        {
            // Trailing zeros carry no value; a fraction of only zeros is dropped together with its separator.
            fraction = fraction.TrimEnd('0');
        }

        var text = new StringBuilder(whole.Length + fraction.Length + 8);
        AppendGrouped(text, whole, profile);
        if (fraction.Length > 0)
        {
            text.Append(profile.DecimalSeparator).Append(fraction);
        }

        string body = Localise(text.ToString(), profile);
        if (!negative)
        {
            return body;
        }

        return profile.Negative == NegativeForm.Parentheses ? "(" + body + ")" : "-" + body;
    }

    /// <summary>Groups a run of digits the profile's way, for a whole number with no symbol to add.</summary>
    public static string GroupWhole(string digits, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(digits);
        ArgumentNullException.ThrowIfNull(profile);
        var builder = new StringBuilder(digits.Length + digits.Length / 2);
        AppendGrouped(builder, digits, profile);
        return builder.ToString();
    }

    private static void AppendGrouped(StringBuilder builder, string whole, FormatProfile profile)
    {
        if (whole.Length <= 3 || profile.GroupSeparator == '\0')
        {
            builder.Append(whole);
            return;
        }

        // The final three digits always stand together. Western numbering then breaks every three and Indian numbering every two,
        // counting back in from that unit, so 12581068 groups as 1,25,81,068.
        int headLength = whole.Length - 3;
        int interval = profile.Grouping == GroupingStyle.LakhCrore ? 2 : 3;
        // A separator follows the digit whose remaining head length is a multiple of the interval.
        // For 12581068 under LakhCrore the head is "12581", giving "1,25,81", and then ",068".
        for (int i = 0; i < headLength; i++)
        {
            builder.Append(whole[i]);
            int remaining = headLength - i - 1;
            if (remaining > 0 && remaining % interval == 0)
            {
                builder.Append(profile.GroupSeparator);
            }
        }

        // Always true here, since a whole of three digits or fewer returned early.
        if (headLength > 0)
        {
            builder.Append(profile.GroupSeparator);
        }

        builder.Append(whole, headLength, 3);
    }

    /// <summary>
    /// A countdown: hours only when the remaining time has an hour in it, otherwise minutes and seconds, in the
    /// profile's digits. The seconds round up, so the last second still shows; a time already run out reads zero.
    /// </summary>
    public static string Countdown(TimeSpan remaining, FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The ceiling keeps a partial second visible: 0.2 s reads "0:01" and 59.5 s reads "1:00".
        // Exactly 3600 s reads "1:00:00".
        long total = remaining <= TimeSpan.Zero ? 0 : (long)Math.Ceiling(remaining.TotalSeconds);
        long hours = total / 3600;
        long minutes = total / 60 % 60;
        long seconds = total % 60;

        // Minutes are unpadded when there is no hour, so 65 s reads "1:05".
        string unpadded = hours > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{minutes}:{seconds:00}");
        return Localise(unpadded, profile);
    }

    /// <summary>
    /// An email with its middle hidden: the first character, a fixed run of dots, and the domain from the '@' on.
    /// An address with no '@' after its first character is shown in full.
    /// </summary>
    public static string MaskedEmail(string email)
    {
        ArgumentNullException.ThrowIfNull(email);

        int at = email.IndexOf('@', StringComparison.Ordinal);
        // Both a missing '@' (-1) and one in first place (0) return the text as given.
        if (at <= 0)
        {
            return email;
        }

        return string.Concat(email.AsSpan(0, 1), "•••", email.AsSpan(at));
    }

    /// <summary>
    /// A code grouped for reading aloud: <paramref name="groupSize"/> characters apiece, dash-separated, in upper case.
    /// </summary>
    public static string GroupedCode(string code, int groupSize = 4)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(groupSize);

        // A value may already be written grouped and spaced; its own spaces and dashes are dropped before regrouping.
        var grouped = new StringBuilder(code.Length + code.Length / groupSize);
        var run = 0;
        foreach (char raw in code)
        {
            if (raw is ' ' or '-')
            {
                continue;
            }

            // The dash goes before the next character only after a whole group. "abcd efgh"
            // becomes "ABCD-EFGH", and no dash is left trailing.
            if (run > 0 && run % groupSize == 0)
            {
                grouped.Append('-');
            }

            grouped.Append(char.ToUpperInvariant(raw));
            run++;
        }

        return grouped.ToString();
    }

    /// <summary>Maps Latin digits to Eastern Arabic-Indic when the profile asks for them, leaving every other code point as written.</summary>
    private static string Localise(string text, FormatProfile profile)
    {
        if (profile.Digits == DigitScript.Latin)
        {
            return text;
        }

        // Each digit maps to exactly one UTF-16 unit, so the output is as long as the input.
        return string.Create(text.Length, text, static (destination, source) =>
        {
            // Fold the Latin digits and leave every other code point as written — punctuation, and any digit from
            // another script.
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                destination[i] = char.IsAsciiDigit(c) ? (char)(ArabicIndicZero + (c - '0')) : c;
            }
        });
    }

    private static string Decorate(string body, bool negative, FormatProfile profile)
    {
        CurrencyDecoration decoration = profile.Decoration;
        if (decoration.Affix.Length == 0)
        {
            return body;
        }

        // With the parenthesised negative form the decoration goes inside the brackets, next to the digits.
        string gap = decoration.Space ? " " : string.Empty;
        // The body arrives bracketed by Number unless it rounded to zero. The checks keep the slice
        // inside the string and on real brackets.
        if (negative && profile.Negative == NegativeForm.Parentheses && body.Length >= 2 && body[0] == '(' && body[^1] == ')')
        {
            // Strips the brackets Number added, so the affix can go inside them.
            string digits = body[1..^1];
            return decoration.Before
                ? "(" + decoration.Affix + gap + digits + ")"
                : "(" + digits + gap + decoration.Affix + ")";
        }

        return decoration.Before ? decoration.Affix + gap + body : body + gap + decoration.Affix;
    }
}
