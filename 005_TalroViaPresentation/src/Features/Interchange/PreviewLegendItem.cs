using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// One line of the import preview's legend: its label, the hint at its right, and whether it is indented under a
/// group or is the group's heading.
/// </summary>
[EditionFeature(Feature.ProductInterchange)]
public sealed record PreviewLegendItem(string Label, string Hint, bool IsIndented = false, bool IsGroupHeading = false);
