using TalroVia.Core.Input;

namespace TalroVia.Core.Formatting;

/// <summary>
/// Reads a date <i>as typed</i>.
/// <para>
/// The result is the calendar day, never an instant: a bill date carries no time of day.
/// </para>
/// <para>
/// The shapes accepted are the profile's own date pattern, then a fixed set of day-first numeric
/// and short or full month-name forms, and a year-first numeric form.
/// </para>
/// </summary>
public static class DateInput
{
    /// <summary>
    /// Forms tried after the profile's own pattern.
    /// </summary>
    private static readonly string[] Fallbacks =
    [
        "d/M/yyyy", "d-M-yyyy", "d.M.yyyy",
        "d/M/yy", "d-M-yy",
        "d MMM yyyy", "d MMMM yyyy", "d-MMM-yyyy", "d MMM yy",
        "yyyy-M-d",
    ];

    /// <summary>
    /// Attempts to read <paramref name="text"/> as a date under <paramref name="profile"/>'s
    /// published shape.
    /// <para>
    /// The text is <see cref="InputText.FoldDigits"/>-folded and collapsed first, so digits in other
    /// scripts read as the same number.
    /// </para>
    /// </summary>
    /// <returns>
    /// <c>false</c> for blank, unreadable and unrepresentable input. A date that does not parse
    /// is an ask for help, not a day, so nothing here defaults to "today".
    /// </returns>
    public static bool TryParse(string text, FormatProfile profile, out DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Assigned before any return so the out value is default on every failing path.
        day = default;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Digits are folded before collapsing so every later shape sees ASCII digits only.
        var folded = InputText.Collapse(InputText.FoldDigits(text));

        // The profile's pattern comes first, so it is tried before the fallbacks when more than
        // one shape could match.
        string[] shapes = [profile.DatePattern, .. Fallbacks];

        // AllowWhiteSpaces permits spaces around the match.
        return DateOnly.TryParseExact(
            folded,
            shapes,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces,
            out day);
    }
}
