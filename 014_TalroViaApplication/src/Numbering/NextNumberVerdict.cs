namespace TalroVia.Application.Numbering;

/// <summary>
/// What <see cref="NumberingSeriesManagerViewModel.SetNextNumber"/> decided for one
/// number the confirmation card typed. Every refused verdict names the limit it
/// enforced, so the card repeats what the service enforced rather than restating
/// the rule in XAML where the two could drift apart.
/// </summary>
public enum NextNumberVerdict
{
    /// <summary>
    /// The counter was moved to the typed number.
    /// </summary>
    Applied = 1,

    /// <summary>The counter already reads what was typed. Not an error.</summary>
    NoChange,

    /// <summary>
    /// The series is not in the set this edition ships.
    /// </summary>
    UnknownSeries,

    /// <summary>Not a number at all.</summary>
    Invalid,

    /// <summary>
    /// Protection number 4. Setting a counter <em>below</em> its highest used
    /// identifier makes the next number come straight out again. When a series
    /// holds none at all, the next number may not be zero, because zero reads
    /// as nothing having been used and that is exactly what this series is not
    /// allowed to look like.
    /// </summary>
    NotAboveHighestUsed,

    /// <summary>Did not fit the counter's padded width.</summary>
    OutOfRange,

    /// <summary>Before the series' starting number: the same protection counted from below.</summary>
    BelowStartingNumber,
}
