using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One figure tile of a report page: its label and value, the change with its label and
/// direction, whether a rise is good news, and an optional caption.</summary>
[EditionFeature(TalroVia.Core.Editions.Feature.ReportFamilies)]
public sealed record ReportTileView(
    string Label,
    string Text,
    string? DeltaText,
    string? DeltaLabel,
    StatDeltaDirection DeltaDirection,
    bool UpIsGood)
{
    /// <summary>
    /// Optional text under the tile; null when the tile has none.
    /// </summary>
    public string? Caption { get; init; }
}
