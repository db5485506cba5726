using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// A label, composed: every element given its absolute dot box, its drawable
/// content, and what its printer will draw it as.
///
/// Immutable and self-contained — a driver reads no template and no catalogue
/// record — so nothing below the application layer parses a media size.
/// </summary>
[EditionFeature(Feature.Labels)]
public sealed record LabelPlan(
    int WidthDots,
    int HeightDots,
    int OrientationDegrees,
    IReadOnlyList<LabelDrawing> Drawings,
    int DotsPerInch = 0);
