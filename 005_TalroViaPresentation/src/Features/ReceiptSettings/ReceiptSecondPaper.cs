/*
 * Holds the surfaces for one second-paper receipt template, draws a single receipt row on a fixed
 * monospace grid, and builds barcode strips for the previews. ReceiptPaperText sizes itself from
 * one measured character width, so a row of n characters is always n columns wide. It draws the
 * text first, then hands the original text to ReceiptBoxPainter, which paints the box-drawing
 * lines on the same column grid. ReceiptPreviewPictures packs the Code 128 bars into a 1-bit
 * bitmap, eight dots per byte.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.Features.ReceiptSettings;

/// <summary>One second-paper template's surfaces.</summary>
[EditionFeature(Feature.EsdReceipt)]
public sealed record ReceiptSecondPaper(
    IReceiptDesignPanel Panel,
    Func<object> MakeView,
    Func<object>? MakePreview = null);

/// <summary>Paper text at receipt scale in a monospace stack, one column
/// per character.</summary>
[EditionFeature(Feature.EsdReceipt)]
public sealed class ReceiptPaperText : Control
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<ReceiptPaperText, string?>(nameof(Text));

    public static readonly StyledProperty<bool> IsBoldProperty =
        AvaloniaProperty.Register<ReceiptPaperText, bool>(nameof(IsBold));

    private const string Family = "Consolas, Menlo, DejaVu Sans Mono, Courier New, monospace";
    private const double FontSize = 11;
    private const double RowHeight = 13;
    private const double Stroke = 1.5;
    private static readonly Typeface Regular = new(Family);
    private static readonly Typeface Bold = new(Family, weight: FontWeight.Bold);

    // Width of one monospace column.
    private static readonly double Column = new FormattedText(
            "0", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Regular,
            FontSize, Brushes.Black)
        .Width;

    static ReceiptPaperText()
    {
        // Only Text changes the measured size. Bold does not, because the width comes from Column,
        // which is measured with the regular face.
        AffectsMeasure<ReceiptPaperText>(TextProperty);
        AffectsRender<ReceiptPaperText>(TextProperty, IsBoldProperty);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool IsBold
    {
        get => GetValue(IsBoldProperty);
        set => SetValue(IsBoldProperty, value);
    }

    /// <summary>
    /// The width is the character count times Column, and the height is fixed. For example, a
    /// 10-character row measures ten columns by 13, and a null or empty Text measures zero wide.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new((Text?.Length ?? 0) * Column, RowHeight);

    public override void Render(DrawingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var text = Text ?? string.Empty;
        if (text.Length == 0) return;

        // Box-drawing characters are blanked in the text and painted as segments.
        var boxes = BoxDrawing.ContainsBox(text);
        var run = new FormattedText(
            boxes ? BoxDrawing.Blanked(text) : text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            IsBold ? Bold : Regular, FontSize, Brushes.Black);
        // The run is centred vertically in the 13-unit row. It starts at x = 0, so the i-th
        // character sits in the same column the box painter uses.
        context.DrawText(run, new Point(0, (RowHeight - run.Height) / 2));
        if (boxes)
        {
            // The painter gets the unblanked text, so it can find the box characters. Its origin
            // of (0, 0) matches the drawn run.
            Presentation.Receipts.ReceiptBoxPainter.Draw(
                context, text, 0, 0, Column, RowHeight, Stroke, Brushes.Black);
        }
    }
}

/// <summary>Barcode strip generation for the previews.</summary>
[EditionFeature(Feature.EsdReceipt)]
internal static class ReceiptPreviewPictures
{
    // Two dots per module, 48 dots high.
    private const int BarcodeModuleDots = 2;
    private const int BarcodeHeightDots = 48;

    /// <summary>The Code 128 strip for <paramref name="value"/>, or null
    /// when the value cannot encode.</summary>
    public static MonochromeBitmap? Barcode(string value)
    {
        // The method returns before allocating anything when the value cannot be encoded.
        if (!BarcodeModules.CanEncodeCode128(value)) return null;

        var modules = BarcodeModules.Code128(value);
        var width = modules.Length * BarcodeModuleDots;
        // The row width is rounded up to whole bytes. For example, 35 modules make 70 dots, so the
        // stride is (70 + 7) / 8 = 9 bytes and the bitmap holds 432 bytes.
        var stride = (width + 7) / 8;
        var bits = new byte[stride * BarcodeHeightDots];
        // All 48 rows get identical bits, which draws vertical bars.
        for (var y = 0; y < BarcodeHeightDots; y++)
        {
            for (var i = 0; i < modules.Length; i++)
            {
                // The array starts zeroed, so an unset module is left as blank dots.
                if (!modules[i]) continue;
                for (var s = 0; s < BarcodeModuleDots; s++)
                {
                    var x = i * BarcodeModuleDots + s;
                    // Pixels are packed most significant bit first. For example, x = 10 goes into
                    // byte 1 with the mask 0b0010_0000.
                    bits[y * stride + (x >> 3)] |= (byte)(0b1000_0000 >> (x & 7));
                }
            }
        }

        return new MonochromeBitmap(width, BarcodeHeightDots, bits);
    }
}
