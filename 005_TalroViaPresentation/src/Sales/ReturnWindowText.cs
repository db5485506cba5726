using TalroVia.Application.Sales;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// The window is closed: the sale is <see cref="ReturnWindowFacts.SaleAgeDays"/> old against
/// <see cref="ReturnWindowFacts.WindowDays"/>. A cashier reconciling a sale needs the age,
/// because the guidance tells THEM to ask a manager and the manager needs numbers to answer.
///
/// <para>Say how old the sale is against the window, not how much is left.</para>
/// </summary>
public static class ReturnWindowText
{
    public static string Notice(ILocaliser localiser, IValueFormatter formatter, ReturnWindowFacts facts)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        // A sale with an unknown date gets its own sentence, because its age cannot be stated.
        if (facts.SaleDateUnknown)
            return localiser.Text(ReturnFlowStringKeys.WindowNoticeUnknown);

        // Both numbers are given, the sale's age and the window length, so a manager can decide.
        // For example, "40 days old against a 30-day window".
        return localiser.Text(ReturnFlowStringKeys.WindowNotice, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["age"] = Days(localiser, formatter, facts.SaleAgeDays),
            ["window"] = Days(localiser, formatter, facts.WindowDays),
        });
    }

    /// <summary>
    /// Each count picks its own plural form, so "1 day" and "30 days" agree independently.
    /// </summary>
    private static string Days(ILocaliser localiser, IValueFormatter formatter, int days)
        => localiser.Plural(ReturnFlowStringKeys.WindowDays, days, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Count(days),
        });
}
