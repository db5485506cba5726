using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// What a caller asks for — a filter, and the most rows it will be given.
/// Not a database query.
/// </summary>
[EditionFeature(Feature.AdvancedReporting)]
public readonly record struct ReportRunRequest(ReportFilter Filter, int RowLimit)
{
    /// <summary>What a run over a preset carries besides the one range that defines it.</summary>
    public ReportRange? CompareWith { get; init; }

    /// <summary>
    /// The one subject a drill-through narrows to; null when the report is
    /// requested fresh.
    /// </summary>
    public string? Subject { get; init; }

    /// <summary>
    /// The one distinguishing value a drill-through may add — a
    /// category or a stock bucket the qualifying interaction named, so the report
    /// it lands on opens about that, not about the whole catalogue.
    /// </summary>
    public string? Variant { get; init; }
}

/// <summary>
/// The host's text, handed to the operation and nowhere else inside it
/// (the core names no display string).
/// </summary>
[EditionFeature(Feature.AdvancedReporting)]
public readonly record struct ReportText(
    Func<string, string> Resolve,
    TalroVia.Core.Formatting.IValueFormatter Formatter,
    DateTimeOffset GeneratedAt,
    string GeneratedAtText,
    IReadOnlyList<string> FilterLines)
{
    /// <summary>Resolves a key, or gives an empty string when no resolver or key is supplied.</summary>
    public string Of(string key) => Resolve is null || string.IsNullOrEmpty(key) ? string.Empty : Resolve(key);
}
