using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// Where a print row's number of labels came from. A count the cashier typed is kept when the
/// stock switch changes; the others follow the stock.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public enum LabelCopiesOrigin
{
    /// <summary>The row's starting count.</summary>
    Default,

    /// <summary>Typed by the cashier.</summary>
    Typed,

    /// <summary>The product's stock on hand.</summary>
    FromStock,

    /// <summary>The pieces of the chosen batch.</summary>
    BatchPieces,

    /// <summary>The quantity on the document or promotion the row came from.</summary>
    FromSource,
}
