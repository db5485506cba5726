using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// The sample products the design previews draw, shared by the designs page and its steps. Empty
/// until the page's load hands a set over; a later load replaces it.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed class PreviewSamples
{
    /// <summary>The loaded set; null until the first load settles.</summary>
    public LabelPreviewSampleSet? Set { get; private set; }

    /// <summary>Takes the set a load built.</summary>
    public void Load(LabelPreviewSampleSet? set) => Set = set;

    /// <summary>The sample for a format; null while nothing is loaded.</summary>
    public LabelPreviewProduct? For(LabelFormat format) => Set?.For(format);
}
