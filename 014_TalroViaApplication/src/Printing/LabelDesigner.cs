/*
 * Defines two immutable values for label layout, a barcode fit result and one drawable label
 * element, both marked with the pro label designer edition feature.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.ProLabelDesigner)]
public readonly record struct BarcodeFit(bool Fits, int ModuleDots, int MagnificationPercent, int SymbolDots, int QuietZoneDots, int RequiredMicrometres, int AvailableMicrometres, int NominalHeightMicrometres)
{
    public int TotalDots => SymbolDots + QuietZoneDots;
    /// <summary>
    /// Clamped at zero so spare room reports no shortfall; required 35000 against available 32000
    /// gives 3000.
    /// </summary>
    public int ShortfallMicrometres => Math.Max(0, RequiredMicrometres - AvailableMicrometres);
}

[EditionFeature(Feature.ProLabelDesigner)]
public sealed record LabelDrawing(LabelDrawKind Kind, DotRectangle Box, LabelFieldKind Field, string Text = "", ReceiptAlignment Alignment = ReceiptAlignment.Left, int RotationDegrees = 0, int PointSizeHundredths = 800, bool Bold = false, IReadOnlyList<bool>? Modules = null, int ModuleDots = 0, int BarHeightDots = 0, MonochromeBitmap? Image = null, bool Inverse = false, bool Strike = false, QrMatrix? Qr = null);
