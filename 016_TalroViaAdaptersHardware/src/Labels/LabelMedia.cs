using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Adapters.Hardware.Labels;

/// <summary>
/// The label stock a bitmap prints on, in micrometres, with the dot pitch it was rendered at.
/// </summary>
/// <remarks>
/// <see cref="LabelCanvas.Micrometres"/> is the conversion from dots to micrometres, and it belongs to the same boundary as this
/// type: the document arrives as a bitmap, so the media is rebuilt from that bitmap at the profile's dot pitch rather than
/// carried alongside it. The DotsPerInch travels with it because the conversion is unrecoverable without it.
/// </remarks>
[EditionFeature(Feature.Labels)]
public readonly record struct LabelMedia(
    int WidthMicrometres,
    int HeightMicrometres,
    int GapMicrometres,
    LabelMediaMark Mark,
    int DotsPerInch);
