using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>What the labels are printed on: an A4 sheet or a label printer's roll.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public enum BarcodeLabelsOutput
{
    /// <summary>Sheet.</summary>
    Sheet,

    /// <summary>LabelPrinter.</summary>
    LabelPrinter,

    /// <summary>Roll.</summary>
    Roll,
}
