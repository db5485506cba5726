namespace TalroVia.Core.Numbering;

/// <summary>
/// One period of a numbering series: the reset rule's kind and the business day the period begins
/// on. Two periods are the same period exactly when both parts are equal.
/// </summary>
public sealed record NumberingPeriod
{
    private NumberingPeriod(NumberingResetPeriod reset, DateOnly? firstBusinessDay)
    {
        Reset = reset;
        FirstBusinessDay = firstBusinessDay;
    }

    /// <summary>The single period of a series that never resets: it has no first business day.</summary>
    public static NumberingPeriod Continuous { get; } = new(NumberingResetPeriod.Never, null);

    /// <summary>The kind of reset the period belongs to.</summary>
    public NumberingResetPeriod Reset { get; }

    /// <summary>The business day the period begins on; <see langword="null"/> for <see cref="Continuous"/>.</summary>
    public DateOnly? FirstBusinessDay { get; }

    /// <summary>The period of a resetting series that begins on <paramref name="firstBusinessDay"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="reset"/> is not defined, or is <see cref="NumberingResetPeriod.Never"/>, whose only period is <see cref="Continuous"/>.</exception>
    public static NumberingPeriod Beginning(NumberingResetPeriod reset, DateOnly firstBusinessDay)
    {
        if (!Enum.IsDefined(reset) || reset == NumberingResetPeriod.Never)
        {
            throw new ArgumentOutOfRangeException(nameof(reset), reset, "Only a resetting series has a period that begins on a business day; a series that never resets has the continuous period.");
        }

        return new NumberingPeriod(reset, firstBusinessDay);
    }
}
