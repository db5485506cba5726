using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Why a label layout is refused: seven reasons, numbered 1 to 7. Four name the barcode outright,
/// and the rest concern margins, media and removed digits.
/// </summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelRefusalReason
{
    BarcodeWiderThanItsBox = 1,
    BarcodeMagnificationOutOfRange = 2,
    BarcodeOverlapped = 3,
    ElementOutsideMargins = 4,
    BarcodeHeightTruncated = 5,
    DigitsRemovedFromProductLabel = 6,
    MediaSmallerThanItsMargins = 7,
}
