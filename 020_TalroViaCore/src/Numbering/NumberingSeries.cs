using System.Globalization;
using TalroVia.Core.Time;

namespace TalroVia.Core.Numbering;

/// <summary>
/// A numbering series as it numbers documents: its key, the prefix and suffix around
/// the number, the width the number is padded to, where each period starts, the step between two
/// numbers, and when it starts over. Built only through <see cref="Create"/>, so every instance
/// can render its own starting number.
/// </summary>
public sealed class NumberingSeries
{
    private readonly NumberingTemplate prefix;
    private readonly NumberingTemplate suffix;
    private readonly int paddedWidth;

    private NumberingSeries(
        NumberingSeriesKey key,
        NumberingTemplate prefix,
        NumberingTemplate suffix,
        int paddedWidth,
        long startingNumber,
        long increment,
        NumberingResetRule resetRule)
    {
        Key = key;
        this.prefix = prefix;
        this.suffix = suffix;
        this.paddedWidth = paddedWidth;
        StartingNumber = startingNumber;
        Increment = increment;
        ResetRule = resetRule;
    }

    /// <summary>The series' identity: document type and scope.</summary>
    public NumberingSeriesKey Key { get; }

    /// <summary>The first number each period draws.</summary>
    public long StartingNumber { get; }

    /// <summary>The step between two consecutive numbers; at least 1.</summary>
    public long Increment { get; }

    /// <summary>When the series starts over.</summary>
    public NumberingResetRule ResetRule { get; }

    /// <summary>Builds a series, refusing any combination it could not number with.</summary>
    /// <exception cref="ArgumentNullException">A reference argument is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The width is outside 1..19, the starting number is negative or wider than the width, or the increment is below 1.</exception>
    /// <exception cref="ArgumentException">A template uses <c>{RG}</c> on a series with no register scope.</exception>
    public static NumberingSeries Create(
        NumberingSeriesKey key,
        NumberingTemplate prefix,
        NumberingTemplate suffix,
        int paddedWidth,
        long startingNumber,
        long increment,
        NumberingResetRule resetRule)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(prefix);
        ArgumentNullException.ThrowIfNull(suffix);
        ArgumentNullException.ThrowIfNull(resetRule);

        // Nineteen digits is long.MaxValue's width, so no wider padding could ever be filled.
        ArgumentOutOfRangeException.ThrowIfLessThan(paddedWidth, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(paddedWidth, 19);
        ArgumentOutOfRangeException.ThrowIfNegative(startingNumber);
        ArgumentOutOfRangeException.ThrowIfLessThan(increment, 1L);

        if (!key.Scope.IsRegisterScoped
            && (prefix.Uses(NumberingToken.RegisterCode) || suffix.Uses(NumberingToken.RegisterCode)))
        {
            throw new ArgumentException("A series with no register scope has no register code for {RG} to render.", nameof(key));
        }

        // A series whose first number does not fit its width could not number its first document.
        if (Digits(startingNumber) > paddedWidth)
        {
            throw new ArgumentOutOfRangeException(nameof(startingNumber), startingNumber, "The starting number is wider than the series' padded width.");
        }

        return new NumberingSeries(key, prefix, suffix, paddedWidth, startingNumber, increment, resetRule);
    }

    /// <summary>The number after <paramref name="lastNumber"/>: one increment on.</summary>
    /// <exception cref="OverflowException">The series has run past <see cref="long.MaxValue"/>.</exception>
    public long Advance(long lastNumber) => checked(lastNumber + Increment);

    /// <summary>The occasion an effective time draws its number on: its period under the reset rule, and its business day.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="calendar"/> is <see langword="null"/>.</exception>
    public NumberingOccasion OccasionOf(DateTimeOffset effectiveTime, BusinessDayCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);
        var day = calendar.DayOf(effectiveTime);
        return new NumberingOccasion(ResetRule.PeriodOf(day), day);
    }

    /// <summary>
    /// The document number as printed: the prefix, the number padded with zeros to the width, and
    /// the suffix, with every piece rendered for the series' scope and the occasion's business day.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="occasion"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="number"/> is negative, or has more digits than the padded width, so it could not be typed back exactly.</exception>
    public string Render(long number, NumberingOccasion occasion)
    {
        ArgumentNullException.ThrowIfNull(occasion);
        ArgumentOutOfRangeException.ThrowIfNegative(number);
        if (Digits(number) > paddedWidth)
        {
            throw new ArgumentOutOfRangeException(nameof(number), number, "The number is wider than the series' padded width.");
        }

        return prefix.Render(Key.Scope, occasion.BusinessDay)
            + number.ToString("D" + paddedWidth.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
            + suffix.Render(Key.Scope, occasion.BusinessDay);
    }

    private static int Digits(long number) => number.ToString(CultureInfo.InvariantCulture).Length;
}
