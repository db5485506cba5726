using System.Globalization;

namespace TalroVia.Application.Payments;

/// <summary>
/// The store-configured cash tendering shortcuts.
/// </summary>
/// <remarks>
/// Stored as one comma-separated setting rather than one row per button.
/// </remarks>
public static class QuickTenderSettings
{
    /// <summary>The shortcuts a store gets until its operator chooses its own.</summary>
    public const string DefaultSteps = "50,100,500,1000,5000";

    /// <summary>
    /// Reads the configured steps, ascending, de-duplicated.
    /// </summary>
    /// <remarks>
    /// Non-positive and non-numeric entries are dropped rather than failing: the payments screen
    /// must still open with working cash entry when the operator saves a malformed list. An empty
    /// list collapses to no shortcuts.
    /// </remarks>
    public static IReadOnlyList<decimal> Parse(string? specification)
    {
        // A null or blank setting yields no shortcuts, not the default list; callers wanting the
        // default must supply it.
        if (string.IsNullOrWhiteSpace(specification))
        {
            return [];
        }

        var steps = new List<decimal>();
        foreach (var token in specification.Split(
                     ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The invariant culture keeps "1,000" from being read as a grouped number, since
            // commas already separate entries.
            if (decimal.TryParse(token, NumberStyles.Number, CultureInfo.InvariantCulture, out var step)
                && step > 0 && !steps.Contains(step))
            {
                steps.Add(step);
            }
        }

        // Sorting after filtering means the stored order never affects the order of the buttons.
        steps.Sort();
        return steps;
    }
}
