using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Printing;

/// <summary>
/// One whole micrometre equals 1/1000 of a millimetre.
/// </summary>
/// <param name="CodeSource">Which data the barcode/QR encodes (item barcode, SKU, a
/// specific unit, or free text). Defaults to the item barcode; ignored for text fields.</param>
/// <param name="CodeType">How the code is vetted / computed. <see cref="LabelCodeType.Auto"/>
/// keeps the barcode/SKU's own symbology.</param>
/// <param name="ModuleDots">QR module size in printer dots; 0 = automatic fit to the element
/// box. Ignored for barcodes (their width is the symbology's).</param>
[EditionFeature(Feature.MultiLabelDesigner)]
public sealed record LabelElement(
    int Ordinal,
    LabelFieldKind Field,
    int XMicrometres,
    int YMicrometres,
    int WidthMicrometres,
    int HeightMicrometres,
    int PointSizeHundredths = 800,
    ReceiptAlignment Alignment = ReceiptAlignment.Left,
    int RotationDegrees = 0,
    BarcodeSymbology? Symbology = null,
    bool ShowDigits = true,
    bool Bold = false,
    string CustomText = "",
    bool Inverse = false,
    bool Strike = false,
    LabelCodeSource CodeSource = LabelCodeSource.Barcode,
    LabelCodeType CodeType = LabelCodeType.Auto,
    int ModuleDots = 0)
{
    /// <summary>
    /// Plain int addition with no check, so the sum wraps if X plus width goes past int.MaxValue.
    /// </summary>
    public int RightMicrometres => XMicrometres + WidthMicrometres;
    public int BottomMicrometres => YMicrometres + HeightMicrometres;
    public bool IsBarcode => Field == LabelFieldKind.Barcode;
    public bool IsQr => Field == LabelFieldKind.Qr;

    /// <summary>
    /// Rectangles are half-open, so two elements that only share an edge (one's Right equals the
    /// other's X) do not overlap. Example: X 0, width 10000 and X 10000 do not overlap.
    /// </summary>
    public bool Overlaps(LabelElement other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // All four strict comparisons must hold. A zero-width or zero-height element never
        // overlaps anything, even another one at the same spot.
        return XMicrometres < other.RightMicrometres && other.XMicrometres < RightMicrometres
            && YMicrometres < other.BottomMicrometres && other.YMicrometres < BottomMicrometres;
    }
}
