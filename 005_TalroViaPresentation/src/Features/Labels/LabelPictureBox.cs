using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;

using Globalization = System.Globalization;

namespace TalroVia.Presentation.Features.Labels;

using Core.Editions;
using Receipts;

/// <summary>
/// The drawn life-size sheet, straight from a <see cref="LabelPicturePlan"/>.
/// </summary>
[EditionFeature(Feature.ReceiptPrinting)]
public sealed class LabelPictureBox : Control
{
    public static readonly StyledProperty<LabelPicturePlan?> PlanProperty =
        AvaloniaProperty.Register<LabelPictureBox, LabelPicturePlan?>(nameof(Plan));

    public static readonly StyledProperty<double> PaperWidthProperty =
        AvaloniaProperty.Register<LabelPictureBox, double>(nameof(PaperWidth));

    public static readonly StyledProperty<double> PaperHeightProperty =
        AvaloniaProperty.Register<LabelPictureBox, double>(nameof(PaperHeight));

    public static readonly StyledProperty<double> CornerProperty =
        AvaloniaProperty.Register<LabelPictureBox, double>(nameof(Corner), 1.5);

    public static readonly StyledProperty<bool> ShowDimensionsProperty =
        AvaloniaProperty.Register<LabelPictureBox, bool>(nameof(ShowDimensions));

    public static readonly StyledProperty<string?> WidthTextProperty =
        AvaloniaProperty.Register<LabelPictureBox, string?>(nameof(WidthText));

    public static readonly StyledProperty<string?> HeightTextProperty =
        AvaloniaProperty.Register<LabelPictureBox, string?>(nameof(HeightText));

    public static readonly StyledProperty<string?> CaptionProperty =
        AvaloniaProperty.Register<LabelPictureBox, string?>(nameof(Caption));

    public static readonly StyledProperty<double> SafeMarginProperty =
        AvaloniaProperty.Register<LabelPictureBox, double>(nameof(SafeMargin));

    public static readonly StyledProperty<double> MaximumZoomProperty =
        AvaloniaProperty.Register<LabelPictureBox, double>(nameof(MaximumZoom), 6d);

    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<LabelPictureBox, double>(nameof(Zoom), defaultBindingMode: Avalonia.Data.BindingMode.OneWayToSource);

    /// <summary>
    /// Pixels per paper unit, set by the last measure pass and reused when drawing so the drawing
    /// matches the measured size.
    /// </summary>
    private double scale = 1;

    static LabelPictureBox()
    {
        // Sheet size, the dimension room and the zoom cap change the measured size. Text and
        // styling changes only need a redraw.
        AffectsMeasure<LabelPictureBox>(PaperWidthProperty, PaperHeightProperty, ShowDimensionsProperty,
            MaximumZoomProperty, PlanProperty);
        AffectsRender<LabelPictureBox>(PlanProperty, CornerProperty, WidthTextProperty, HeightTextProperty,
            CaptionProperty, SafeMarginProperty);
    }

    public LabelPicturePlan? Plan { get => GetValue(PlanProperty); set => SetValue(PlanProperty, value); }
    public double PaperWidth { get => GetValue(PaperWidthProperty); set => SetValue(PaperWidthProperty, value); }
    public double PaperHeight { get => GetValue(PaperHeightProperty); set => SetValue(PaperHeightProperty, value); }
    public double Corner { get => GetValue(CornerProperty); set => SetValue(CornerProperty, value); }
    public bool ShowDimensions { get => GetValue(ShowDimensionsProperty); set => SetValue(ShowDimensionsProperty, value); }
    public string? WidthText { get => GetValue(WidthTextProperty); set => SetValue(WidthTextProperty, value); }
    public string? HeightText { get => GetValue(HeightTextProperty); set => SetValue(HeightTextProperty, value); }
    public string? Caption { get => GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public double SafeMargin { get => GetValue(SafeMarginProperty); set => SetValue(SafeMarginProperty, value); }
    public double MaximumZoom { get => GetValue(MaximumZoomProperty); set => SetValue(MaximumZoomProperty, value); }

    /// <summary>Magnification over life size at the size we are actually shown.</summary>
    public double Zoom { get => GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }

    /// <summary>
    /// 96 device-independent pixels per inch over 25.4 mm per inch gives about 3.78 pixels per
    /// millimetre, so zoom 1 is life size.
    /// </summary>
    const double PixelsPerMillimetre = 96.0 / 25.4;

    /// <summary>Width reserved beside the sheet for its height dimension.</summary>
    const double RoomBeside = 24;

    /// <summary>
    /// Height reserved above the sheet for its width dimension, so the sheet stays below it rather
    /// than running underneath.
    /// </summary>
    const double RoomAbove = 22;

    protected override Size MeasureOverride(Size availableSize)
    {
        // A sheet with no positive size takes no room and reports no zoom.
        if (PaperWidth <= 0 || PaperHeight <= 0)
            return default;

        var beside = ShowDimensions ? RoomBeside : 0;
        var above = ShowDimensions ? RoomAbove : 0;
        var availableWidth = double.IsInfinity(availableSize.Width) ? 600 : availableSize.Width;
        var availableHeight = double.IsInfinity(availableSize.Height) ? 400 : availableSize.Height;
        // Scale is in pixels per paper unit: the smaller of the two fits keeps the whole sheet
        // visible. Space for the dimensions is taken off first, and at least one pixel is left so
        // a cramped panel gives a tiny positive scale, not zero or negative.
        var fit = Math.Min(Math.Max(1, availableWidth - beside) / PaperWidth,
            Math.Max(1, availableHeight - above) / PaperHeight);

        // The fit is capped at MaximumZoom times life size and floored at half a pixel per
        // millimetre, so a tiny sheet is not blown up past the cap and a huge one never collapses
        // to nothing.
        scale = Math.Max(0.5, Math.Min(fit, MaximumZoom * PixelsPerMillimetre));

        // Report our scale only when it actually changed, and let the binding deliver it rather than
        // reaching into the view model from inside a measure pass.
        var zoom = scale / PixelsPerMillimetre;
        // The small tolerance stops rounding noise from posting a fresh zoom on every measure
        // pass. Posting at Loaded priority applies the value after layout rather than during it.
        if (Math.Abs(Zoom - zoom) > 0.005)
            Dispatcher.UIThread.Post(() => SetCurrentValue(ZoomProperty, zoom), DispatcherPriority.Loaded);

        // The returned size is the scaled sheet plus the room kept for its dimensions, matching
        // what the fit allowed for.
        return new Size(PaperWidth * scale + beside, PaperHeight * scale + above);
    }

    public override void Render(DrawingContext context)
    {
        // A sheet with no positive size took no room and draws nothing.
        if (PaperWidth <= 0 || PaperHeight <= 0)
            return;

        // The sheet sits below the room kept for its width dimension, at the scale measure chose.
        var sheet = new Rect(0, ShowDimensions ? RoomAbove : 0, PaperWidth * scale, PaperHeight * scale);
        context.DrawRectangle(Brushes.White, new Pen(Brush("BorderStrongBrush", Brushes.Gray)), sheet, Corner * scale, Corner * scale);
        if (Plan is { } plan)
            LabelPlanPainter.Draw(context, plan, sheet);
        else
            DrawEmptySheet(context, sheet);
        if (ShowDimensions)
            DrawDimensions(context, sheet);
    }

    private void DrawEmptySheet(DrawingContext context, Rect sheet)
    {
        if (SafeMargin > 0)
        {
            // The printer's printable area, measured in from the edge: a strip along the margin can
            // never print, so ink in that strip cannot reach the paper no matter how it is fitted.
            var inset = SafeMargin * scale;
            // Falls back to gray when the theme has no such brush, so the margin is still drawn.
            var dashed = new Pen(Brush("BorderStrongBrush", Brushes.Gray), 1, new DashStyle([3, 3], 0));
            context.DrawRectangle(null, dashed,
                new Rect(sheet.X + inset, sheet.Y + inset,
                    Math.Max(0, sheet.Width - 2 * inset), Math.Max(0, sheet.Height - 2 * inset)));
        }

        // The caption, if any, so a label with nothing to print still reads as a
        // label rather than a bare rectangle.
        if (!string.IsNullOrEmpty(Caption))
        {
            // Twelve pixels narrower than the sheet, then offset six, so the caption keeps six
            // pixels clear on each side.
            var text = Format(Caption, 12, FontWeight.SemiBold, Brush("TextMutedBrush", Brushes.Gray), sheet.Width - 12);
            text.TextAlignment = TextAlignment.Center;
            context.DrawText(text, new Point(sheet.X + 6, sheet.Y + (sheet.Height - text.Height) / 2));
        }
    }

    private void DrawDimensions(DrawingContext context, Rect sheet)
    {
        var ink = Brush("TextMutedBrush", Brushes.Gray);
        var line = new Pen(Brush("BorderStrongBrush", Brushes.Gray));
        const double gap = 9;

        // Width, above the sheet, with short ticks at its two ends.
        if (!string.IsNullOrEmpty(WidthText))
        {
            var text = Format(WidthText, 11.5, FontWeight.SemiBold, ink, double.PositiveInfinity);
            var centre = sheet.X + sheet.Width / 2;
            var half = text.Width / 2 + 6;

            // The dimension line breaks around the label text: half the text width plus six on
            // each side. Each end is clamped to the sheet, so text wider than the sheet leaves no
            // inverted segments.
            context.DrawLine(line, new Point(sheet.X, gap), new Point(Math.Max(sheet.X, centre - half), gap));
            context.DrawLine(line, new Point(Math.Min(sheet.Right, centre + half), gap), new Point(sheet.Right, gap));
            context.DrawLine(line, new Point(sheet.X, gap - 3.5), new Point(sheet.X, gap + 3.5));
            context.DrawLine(line, new Point(sheet.Right, gap - 3.5), new Point(sheet.Right, gap + 3.5));
            // Centred on the line at y = gap. This sits within the RoomAbove strip that measure
            // reserved.
            context.DrawText(text, new Point(centre - text.Width / 2, gap - text.Height / 2));
        }

        // Height, at the right, drawn vertically — the convention for this on a diagram.
        if (!string.IsNullOrEmpty(HeightText))
        {
            var text = Format(HeightText, 11.5, FontWeight.SemiBold, ink, double.PositiveInfinity);
            var x = sheet.Right + 13;
            var y = sheet.Y + sheet.Height / 2;

            // Rotation happens about the origin before the move to (x, y), so the text turns a
            // quarter-turn and is centred 13 pixels right of the sheet.
            using (context.PushTransform(Matrix.CreateRotation(Math.PI / 2) * Matrix.CreateTranslation(x, y)))
                context.DrawText(text, new Point(-text.Width / 2, -text.Height / 2));
        }
    }

    private FormattedText Format(string text, double size, FontWeight weight, IBrush brush, double maxWidth)
    {
        var typeface = new Typeface(TextElement.GetFontFamily(this), FontStyle.Normal, weight, FontStretch.Normal);
        var formatted = new FormattedText(text, Globalization::CultureInfo.CurrentUICulture, FlowDirection, typeface,
            size, brush);
        // Infinity means unbounded and is left unset. Other widths are kept at least one, so a
        // sheet narrower than the padding still gets a positive limit.
        if (!double.IsInfinity(maxWidth))
            formatted.MaxTextWidth = Math.Max(1, maxWidth);
        return formatted;
    }

    private IBrush Brush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var found) && found is IBrush brush ? brush : fallback;
}
