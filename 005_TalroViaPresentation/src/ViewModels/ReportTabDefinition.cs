using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using Avalonia.Controls;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Rules a tab is shown by. A record of flags, each defaulting to "no rule": a flag not set changes nothing.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed record ReportTabOptions
{
    /// <summary>Options with no flag set.</summary>
    public static ReportTabOptions Default { get; } = new();

    /// <summary>The dimensions laid out first, in order.</summary>
    public IReadOnlyList<ReportDimensions>? BarFirst { get; init; }

    /// <summary>The period the report runs over when nobody set one.</summary>
    public ReportPreset? Period { get; init; }

    /// <summary>Whether the period is fixed rather than only where to begin.</summary>
    public bool PeriodFixed { get; init; }

    /// <summary>The figure the headline shows instead of the count of rows. Null leaves the count of rows.</summary>
    public Func<ReportSheet, Control>? Figure { get; init; }

    /// <summary>The widths the sheet's columns open at, by column. Null leaves every column as the report works it
    /// out.</summary>
    public IReadOnlyDictionary<int, double>? ColumnWidths { get; init; }

    /// <summary>What the report answers for. Null leaves the report as one that takes nothing.</summary>
    public ReportSubject? Subject { get; init; }

    /// <summary>What the report reads. The picker offers them when there is more than one, and the workspace opens on
    /// the first. Empty is the report as it always was.</summary>
    public IReadOnlyList<ReportVariant> Variants { get; init; } = Array.Empty<ReportVariant>();
}

/// <summary>
/// One way of reading a report, picked by its key.
/// </summary>
/// <param name="Key">Named where the report is run — which shape.</param>
/// <param name="Label">The picker's name for it.</param>
[EditionFeature(Feature.Reporting)]
public sealed record ReportVariant(string Key, ResourceKey Label);

/// <summary>
/// What a report answers for: the thing it asks about, chosen in the bar and narrowing the report to one value of a
/// dimension.
/// </summary>
/// <param name="Label">The concept asked about.</param>
/// <param name="Prompt">What the bar asks.</param>
[EditionFeature(Feature.Reporting)]
public sealed record ReportSubject(
    ResourceKey Label,
    ResourceKey Prompt)
{
    /// <summary>The dimension whose value the choice narrows the report to, once made.</summary>
    public ReportDimensions Dimension { get; init; }

    /// <summary>The concepts open to asking about.</summary>
    public Func<IReadOnlyList<ReportFilterOption>> Choices { get; init; }

    /// <summary>The choices a search text matches; null where the choices are already all in hand.</summary>
    public Func<string, CancellationToken, Task<IReadOnlyList<ReportFilterOption>>>? Search { get; init; }

    /// <summary>The name a given value is laid out under.</summary>
    public Func<string, string> NameOf { get; init; }
}
