using TalroVia.Core.Formatting;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Composes the localised wording for a staff money period from its start and end dates.
/// </summary>
/// <remarks>
/// Every number goes through the injected <see cref="IValueFormatter"/>.
/// </remarks>
public static class StaffMoneyWording
{
    /// <summary>
    /// No check that from precedes to; reversed dates are worded as given.
    /// </summary>
    public static string Period(ILocaliser localiser, IValueFormatter formatter, DateOnly from, DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        var months = formatter.Calendar.ShortMonths;
        // DateOnly months run 1 to 12 and the array is zero-based, so March reads index 2.
        string fromMonth = months[from.Month - 1];
        string toMonth = months[to.Month - 1];

        // Same month needs same year too, so 3 Jan 2024 to 9 Jan 2025 still takes the long form
        // rather than collapsing to "3–9 Jan".
        if (from.Year == to.Year && from.Month == to.Month)
        {
            // Only the end month is passed because both dates share it here.
            return localiser.Text(
                StaffMoneyStringKeys.PeriodSameMonth,
                new Dictionary<string, string>
                {
                    ["from"] = formatter.Count(from.Day),
                    ["to"] = formatter.Count(to.Day),
                    ["month"] = toMonth,
                });
        }

        return localiser.Text(
            StaffMoneyStringKeys.PeriodSpan,
            new Dictionary<string, string>
            {
                ["from"] = formatter.Count(from.Day),
                ["from_month"] = fromMonth,
                ["to"] = formatter.Count(to.Day),
                ["to_month"] = toMonth,
            });
    }
}
