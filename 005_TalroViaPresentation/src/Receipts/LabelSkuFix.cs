using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// The shorter code a line could print when its barcode found no room: the product's SKU as the
/// barcode, whether that fits, and the width it needs against the width the label leaves.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record LabelSkuFix(
    string Sku,
    bool Fits,
    int RequiredMicrometres,
    int AvailableMicrometres);
