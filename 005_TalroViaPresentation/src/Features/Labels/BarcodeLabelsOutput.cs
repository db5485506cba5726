using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>What the labels are printed on: an A4 sheet or a label printer's roll.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public enum BarcodeLabelsOutput
{
    /// <summary>The label printer's roll: the first choice of the page's output box.</summary>
    Roll,

    /// <summary>An A4 sheet: the second choice.</summary>
    Sheet,

    /// <summary>The roll under the name some callers use.</summary>
    LabelPrinter = Roll,
}
