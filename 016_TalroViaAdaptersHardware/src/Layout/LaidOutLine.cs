using TalroVia.Application.Printing;
using TalroVia.Domain.Catalog;

namespace TalroVia.Adapters.Hardware.Layout;

/// <summary>
/// One drawable line produced by <see cref="ReceiptLayoutEngine"/>: the substituted text is already measured/wrapped (one
/// <see cref="LaidOutLine"/> = one physical printed row), but emphasis / alignment still need to be resolved per-driver (each
/// driver maps <see cref="ReceiptEmphasis"/> to its own char-size / style commands and <see cref="ReceiptAlignment"/> to its own
/// horizontal placement). A barcode line carries the raw value + symbology to render with the driver's own command rather than
/// <see cref="Text"/>. An image line carries a monochrome bitmap and its scale factor.
/// </summary>
public readonly record struct LaidOutLine(
    string Text,
    ReceiptEmphasis Emphasis,
    ReceiptAlignment Alignment,
    string? BarcodeValue = null,
    BarcodeSymbology BarcodeSymbology = BarcodeSymbology.Code128,
    MonochromeBitmap? Image = null,
    int Scale = 1);
