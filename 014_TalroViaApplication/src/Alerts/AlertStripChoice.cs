namespace TalroVia.Application.Alerts;

using TalroVia.Core.Editions;

/// <summary>The per-PC "which alert kinds to show in the Inbox" choice (DOC FE-Update-Log
/// v8), stored as the comma-joined, sorted <i>hidden</i> kinds. Empty = no extra hiding.
/// A pure set with deterministic I/O.</summary>
[EditionFeature(Feature.StockAlerts)]
public static class AlertStripChoice
{
    private const char Separator = ',';

    /// <summary>
    /// Blank or null input gives an empty set; entries are trimmed and empty pieces dropped, so
    /// stray commas and spaces do not become kinds.
    /// </summary>
    public static HashSet<string> Parse(string? stored) => new(
        string.IsNullOrWhiteSpace(stored)
            ? []
            : stored.Split(Separator, StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries),
        StringComparer.Ordinal);

    public static string Serialise(IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Removing duplicates and sorting ordinally makes the same set always serialise to the
        // same string.
        return string.Join(Separator, ids.Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal));
    }

    /// <summary>The choice with one kind set: hidden → hide it (added); not hidden → show
    /// it (removed).</summary>
    public static string With(string? stored, string alertId, bool hidden)
    {
        // A blank id would serialise as an empty entry and vanish on the next parse.
        ArgumentException.ThrowIfNullOrWhiteSpace(alertId);
        var set = Parse(stored);
        if (!hidden) set.Remove(alertId); else set.Add(alertId);
        return Serialise(set);
    }
}
