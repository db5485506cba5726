namespace TalroVia.Core.Numbering;

/// <summary>
/// The occasion a number is drawn on: the period the effective time falls in, which decides the
/// counter, and the business day itself, which the date pieces of the template render.
/// </summary>
public sealed record NumberingOccasion
{
    internal NumberingOccasion(NumberingPeriod period, DateOnly businessDay)
    {
        Period = period;
        BusinessDay = businessDay;
    }

    /// <summary>The period of the series the effective time falls in.</summary>
    public NumberingPeriod Period { get; }

    /// <summary>The business day of the effective time.</summary>
    public DateOnly BusinessDay { get; }
}
