/*
 * Immutable records, each tagged with the multi-branch edition feature, hold what a report screen
 * shows and sends back: filter chips and buttons, bar chart points and export options.
 */
using FluentIcons.Common;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.MultiBranch)]
public sealed record ReportFilterChip(string Key, string Text, bool CanRemove = true);

[EditionFeature(Feature.MultiBranch)]
public sealed record ReportFilterButton(
    string Key,
    string Label,
    string ValueText,
    Symbol Glyph = Symbol.ChevronDown)
{
    /// <summary>
    /// A button is active whenever ValueText is non-empty; null or an empty string makes it
    /// inactive, while whitespace-only text still counts as active.
    /// </summary>
    public bool IsActive => !string.IsNullOrEmpty(ValueText);
}

[EditionFeature(Feature.MultiBranch)]
public sealed record ReportBarPoint(
    string Label,
    double Value,
    string ValueText,
    bool IsQuiet = false,
    bool ShowLabel = true);

[EditionFeature(Feature.MultiBranch)]
public sealed record ReportExportRequest(
    Application.Reporting.ReportFormat Format,
    bool AllColumns,
    bool PrintFilters);
