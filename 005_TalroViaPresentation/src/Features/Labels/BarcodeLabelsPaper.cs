using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>The kind of paper an A4 sheet of labels is.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public enum BarcodeLabelsPaper
{
    /// <summary>PreCut.</summary>
    PreCut,

    /// <summary>Plain.</summary>
    Plain,

    /// <summary>Laser.</summary>
    Laser,
}
