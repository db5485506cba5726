/*
 * Draws a turnover chart by hand in Render, with no child visuals: tick gridlines and labels, an
 * optional dashed comparison line, a gradient area under the period, a returns line, the period
 * line, an end marker with a callout, a "now" guide, and a crosshair with a tooltip for the
 * finding rested on. All inputs arrive as styled properties, and each one Render reads is
 * registered with AffectsRender, so changing it redraws the control. Every data value reaches the
 * screen through PlotArea and Project. Pointer movement runs that mapping in reverse and picks a
 * snap through Nearest. Rest stores the chosen index, then refreshes the accessible name through
 * Announce and invalidates the drawing.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>The turnover line, drawn by hand on a <see cref="DrawingContext" />.</summary>
public sealed partial class LineChart : TemplatedControl
{
    // The plot's margins within the control; PlotArea reads them.
    public const double LeftMargin = 46, RightMargin = 16, TopMargin = 30, BottomMargin = 26;

    // The finding rested on; null while there is none.
    private int? snapIndex;
    // Whether focus arrived by keyboard rather than by the pointer.
    private bool keyboardFocus;

    /// <summary>
    /// The period's own points. When this is null or empty, Render draws only the axes and the
    /// empty note.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<ChartPoint>?> SeriesProperty = AvaloniaProperty.Register<LineChart, IReadOnlyList<ChartPoint>?>(nameof(Series));

    /// <summary>
    /// Drawn only when non-empty and ComparisonBrush is set.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<ChartPoint>?> ComparisonProperty = AvaloniaProperty.Register<LineChart, IReadOnlyList<ChartPoint>?>(nameof(Comparison));

    public static readonly StyledProperty<IReadOnlyList<ChartPoint>?> ReturnsProperty = AvaloniaProperty.Register<LineChart, IReadOnlyList<ChartPoint>?>(nameof(Returns));

    public static readonly StyledProperty<IBrush?> ReturnsBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(ReturnsBrush));

    public static readonly StyledProperty<double> XMinProperty = AvaloniaProperty.Register<LineChart, double>(nameof(XMin));

    /// <summary>
    /// Defaults to 1, so with XMin at its default of 0 the horizontal span is 1 rather than zero.
    /// </summary>
    public static readonly StyledProperty<double> XMaxProperty = AvaloniaProperty.Register<LineChart, double>(nameof(XMax), 1);

    /// <summary>
    /// Defaults to 1 for the same reason: YMin defaults to 0, so the vertical span starts out
    /// positive.
    /// </summary>
    public static readonly StyledProperty<double> YMaxProperty = AvaloniaProperty.Register<LineChart, double>(nameof(YMax), 1);

    public static readonly StyledProperty<double> YMinProperty = AvaloniaProperty.Register<LineChart, double>(nameof(YMin));

    public static readonly StyledProperty<IReadOnlyList<ChartTick>?> XTicksProperty = AvaloniaProperty.Register<LineChart, IReadOnlyList<ChartTick>?>(nameof(XTicks));

    public static readonly StyledProperty<IReadOnlyList<ChartTick>?> YTicksProperty = AvaloniaProperty.Register<LineChart, IReadOnlyList<ChartTick>?>(nameof(YTicks));

    /// <summary>
    /// The findings the pointer can rest on. Each carries its own X, optional Y values, tooltip
    /// rows and an accessible description.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<ChartSnap>?> SnapsProperty = AvaloniaProperty.Register<LineChart, IReadOnlyList<ChartSnap>?>(nameof(Snaps));

    public static readonly StyledProperty<bool> EndIsOpenProperty = AvaloniaProperty.Register<LineChart, bool>(nameof(EndIsOpen));

    public static readonly StyledProperty<string?> EndLabelProperty = AvaloniaProperty.Register<LineChart, string?>(nameof(EndLabel));

    public static readonly StyledProperty<bool> ShowEndGuideProperty = AvaloniaProperty.Register<LineChart, bool>(nameof(ShowEndGuide));

    /// <summary>
    /// A data x for the dashed "now" guide. While it is null, no guide is drawn.
    /// </summary>
    public static readonly StyledProperty<double?> NowXProperty = AvaloniaProperty.Register<LineChart, double?>(nameof(NowX));

    public static readonly StyledProperty<string?> NowLabelProperty = AvaloniaProperty.Register<LineChart, string?>(nameof(NowLabel));

    public static readonly StyledProperty<string?> EmptyTextProperty = AvaloniaProperty.Register<LineChart, string?>(nameof(EmptyText));

    /// <summary>
    /// Left out of AffectsRender, because it only feeds the accessible name through Announce.
    /// </summary>
    public static readonly StyledProperty<string?> SummaryProperty = AvaloniaProperty.Register<LineChart, string?>(nameof(Summary));

    public static readonly StyledProperty<IBrush?> LineBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(LineBrush));

    public static readonly StyledProperty<IBrush?> ComparisonBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(ComparisonBrush));

    public static readonly StyledProperty<IBrush?> AreaTopBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(AreaTopBrush));

    public static readonly StyledProperty<IBrush?> AreaBottomBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(AreaBottomBrush));

    public static readonly StyledProperty<IBrush?> GridBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(GridBrush));

    public static readonly StyledProperty<IBrush?> BaselineBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(BaselineBrush));

    public static readonly StyledProperty<IBrush?> AxisBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(AxisBrush));

    public static readonly StyledProperty<IBrush?> GuideBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(GuideBrush));

    public static readonly StyledProperty<IBrush?> CalloutBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(CalloutBrush));

    public static readonly StyledProperty<IBrush?> CalloutTextBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(CalloutTextBrush));

    public static readonly StyledProperty<IBrush?> TipBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(TipBrush));

    public static readonly StyledProperty<IBrush?> TipBorderBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(TipBorderBrush));

    public static readonly StyledProperty<IBrush?> TipTextBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(TipTextBrush));

    public static readonly StyledProperty<IBrush?> TipStrongBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(TipStrongBrush));

    public static readonly StyledProperty<IBrush?> UpBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(UpBrush));

    public static readonly StyledProperty<IBrush?> DownBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(DownBrush));

    public static readonly StyledProperty<IBrush?> FocusBrushProperty = AvaloniaProperty.Register<LineChart, IBrush?>(nameof(FocusBrush));

    static LineChart()
    {
        // Lists every property that Render and its helpers read, so any change redraws. A new
        // property that affects drawing must be added here, or setting it will not repaint until
        // something else invalidates the control.
        AffectsRender<LineChart>(SeriesProperty, ComparisonProperty, ReturnsProperty, ReturnsBrushProperty, XMinProperty, XMaxProperty, YMaxProperty, YMinProperty, XTicksProperty, YTicksProperty, SnapsProperty, EndIsOpenProperty, EndLabelProperty, ShowEndGuideProperty, NowXProperty, NowLabelProperty, EmptyTextProperty, LineBrushProperty, ComparisonBrushProperty, AreaTopBrushProperty, AreaBottomBrushProperty, GridBrushProperty, BaselineBrushProperty, AxisBrushProperty, GuideBrushProperty, CalloutBrushProperty, CalloutTextBrushProperty, TipBrushProperty, TipBorderBrushProperty, TipTextBrushProperty, TipStrongBrushProperty, UpBrushProperty, DownBrushProperty, FocusBrushProperty);

        // Makes the chart focusable by default, so Tab can reach it and the keyboard focus ring
        // can appear.
        FocusableProperty.OverrideDefaultValue<LineChart>(true);

        // A new set of findings clears the one rested on.
        SnapsProperty.Changed.AddClassHandler<LineChart>((chart, _) => chart.Rest(null));

        // The summary is the chart's accessible name while no finding is rested on.
        SummaryProperty.Changed.AddClassHandler<LineChart>((chart, _) => chart.Announce());
    }

    public IReadOnlyList<ChartPoint>? Series
    {
        get => GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    /// <summary>The period compared against, shown dashed in the tooltip.</summary>
    public IReadOnlyList<ChartPoint>? Comparison
    {
        get => GetValue(ComparisonProperty);
        set => SetValue(ComparisonProperty, value);
    }

    /// <summary>The same period's returns.</summary>
    public IReadOnlyList<ChartPoint>? Returns
    {
        get => GetValue(ReturnsProperty);
        set => SetValue(ReturnsProperty, value);
    }

    public IBrush? ReturnsBrush
    {
        get => GetValue(ReturnsBrushProperty);
        set => SetValue(ReturnsBrushProperty, value);
    }

    public double XMin
    {
        get => GetValue(XMinProperty);
        set => SetValue(XMinProperty, value);
    }

    public double XMax
    {
        get => GetValue(XMaxProperty);
        set => SetValue(XMaxProperty, value);
    }

    public double YMax
    {
        get => GetValue(YMaxProperty);
        set => SetValue(YMaxProperty, value);
    }

    public double YMin
    {
        get => GetValue(YMinProperty);
        set => SetValue(YMinProperty, value);
    }

    public IReadOnlyList<ChartTick>? XTicks
    {
        get => GetValue(XTicksProperty);
        set => SetValue(XTicksProperty, value);
    }

    public IReadOnlyList<ChartTick>? YTicks
    {
        get => GetValue(YTicksProperty);
        set => SetValue(YTicksProperty, value);
    }

    public IReadOnlyList<ChartSnap>? Snaps
    {
        get => GetValue(SnapsProperty);
        set => SetValue(SnapsProperty, value);
    }

    /// <summary>Drawn as a hollow circle: this day has not closed.</summary>
    public bool EndIsOpen
    {
        get => GetValue(EndIsOpenProperty);
        set => SetValue(EndIsOpenProperty, value);
    }

    public string? EndLabel
    {
        get => GetValue(EndLabelProperty);
        set => SetValue(EndLabelProperty, value);
    }

    public bool ShowEndGuide
    {
        get => GetValue(ShowEndGuideProperty);
        set => SetValue(ShowEndGuideProperty, value);
    }

    public double? NowX
    {
        get => GetValue(NowXProperty);
        set => SetValue(NowXProperty, value);
    }

    public string? NowLabel
    {
        get => GetValue(NowLabelProperty);
        set => SetValue(NowLabelProperty, value);
    }

    public string? EmptyText
    {
        get => GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    public string? Summary
    {
        get => GetValue(SummaryProperty);
        set => SetValue(SummaryProperty, value);
    }

    public IBrush? LineBrush
    {
        get => GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    public IBrush? ComparisonBrush
    {
        get => GetValue(ComparisonBrushProperty);
        set => SetValue(ComparisonBrushProperty, value);
    }

    public IBrush? AreaTopBrush
    {
        get => GetValue(AreaTopBrushProperty);
        set => SetValue(AreaTopBrushProperty, value);
    }

    public IBrush? AreaBottomBrush
    {
        get => GetValue(AreaBottomBrushProperty);
        set => SetValue(AreaBottomBrushProperty, value);
    }

    public IBrush? GridBrush
    {
        get => GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public IBrush? BaselineBrush
    {
        get => GetValue(BaselineBrushProperty);
        set => SetValue(BaselineBrushProperty, value);
    }

    public IBrush? AxisBrush
    {
        get => GetValue(AxisBrushProperty);
        set => SetValue(AxisBrushProperty, value);
    }

    public IBrush? GuideBrush
    {
        get => GetValue(GuideBrushProperty);
        set => SetValue(GuideBrushProperty, value);
    }

    public IBrush? CalloutBrush
    {
        get => GetValue(CalloutBrushProperty);
        set => SetValue(CalloutBrushProperty, value);
    }

    public IBrush? CalloutTextBrush
    {
        get => GetValue(CalloutTextBrushProperty);
        set => SetValue(CalloutTextBrushProperty, value);
    }

    public IBrush? TipBrush
    {
        get => GetValue(TipBrushProperty);
        set => SetValue(TipBrushProperty, value);
    }

    public IBrush? TipBorderBrush
    {
        get => GetValue(TipBorderBrushProperty);
        set => SetValue(TipBorderBrushProperty, value);
    }

    public IBrush? TipTextBrush
    {
        get => GetValue(TipTextBrushProperty);
        set => SetValue(TipTextBrushProperty, value);
    }

    public IBrush? TipStrongBrush
    {
        get => GetValue(TipStrongBrushProperty);
        set => SetValue(TipStrongBrushProperty, value);
    }

    public IBrush? UpBrush
    {
        get => GetValue(UpBrushProperty);
        set => SetValue(UpBrushProperty, value);
    }

    public IBrush? DownBrush
    {
        get => GetValue(DownBrushProperty);
        set => SetValue(DownBrushProperty, value);
    }

    public IBrush? FocusBrush
    {
        get => GetValue(FocusBrushProperty);
        set => SetValue(FocusBrushProperty, value);
    }

    /// <summary>The finding currently rested on; null while there is none.</summary>
    public int? SnapIndex => snapIndex;

    /// <summary>The rectangle the plot draws within, inside the margins.</summary>
    public static Rect PlotArea(Size size) => new(LeftMargin, TopMargin, Math.Max(0, size.Width - LeftMargin - RightMargin), Math.Max(0, size.Height - TopMargin - BottomMargin));

    /// <summary>Places a data point within the plot; the vertical floor defaults to zero.</summary>
    public static Point Project(ChartPoint point, Rect plot, double xMin, double xMax, double yMax, double yMin = 0d)
    {
        // Maps data x linearly across the plot; for example, Left 46, Width 300, xMin 0, xMax 10
        // and X 5 give 46 + 0.5 × 300 = 196. A span of zero or less puts every point at the
        // horizontal centre instead of dividing by it. Values outside the range are not clamped
        // and land outside the plot.
        var xSpan = xMax - xMin;
        var x = xSpan <= 0 ? plot.Left + plot.Width / 2 : plot.Left + (point.X - xMin) / xSpan * plot.Width;

        // The y axis is flipped, since screen y grows downward. With Bottom 224, Height 194, yMin
        // 0, yMax 100 and Y 25, the result is 224 − 0.25 × 194 = 175.5. A span of zero or less
        // pins every point to the bottom.
        var ySpan = yMax - yMin;
        var y = ySpan <= 0 ? plot.Bottom : plot.Bottom - (point.Y - yMin) / ySpan * plot.Height;

        return new Point(x, y);
    }

    /// <summary>The index of the finding nearest the given x.  -1 when the list is empty; on a tie the first wins.</summary>
    public static int Nearest(IReadOnlyList<double> snapXs, double x)
    {
        ArgumentNullException.ThrowIfNull(snapXs);

        // Starts at -1, so an empty list returns -1 and the first element always becomes the
        // initial candidate.
        var nearest = -1;
        for (var index = 0; index < snapXs.Count; index++)
        {
            // The strict less-than keeps the earlier index on a tie. For xs [2, 4] and x 3, both
            // distances are 1 and index 0 stays.
            if (nearest < 0 || Math.Abs(snapXs[index] - x) < Math.Abs(snapXs[nearest] - x))
                nearest = index;
        }

        return nearest;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // The pointer rests on the finding nearest it across the plot, read in the data's own x.
        var plot = PlotArea(Bounds.Size);
        // Inverts Project's x mapping. With plot Left 46, Width 300, XMin 0 and XMax 10, a pointer
        // at 196 reads as x 5. Math.Max(1, …) avoids dividing by zero when the plot has collapsed
        // to no width. A pointer outside the plot still reads as an out-of-range x, which snaps to
        // the first or last finding.
        var x = XMin + (e.GetPosition(this).X - plot.Left) / Math.Max(1, plot.Width) * (XMax - XMin);
        // Copies only the snaps' X values into an array for Nearest. With no Snaps list the result
        // is -1.
        var nearest = Snaps is { } snaps ? Nearest([.. snaps.Select(snap => snap.X)], x) : -1;
        // -1 becomes null, which clears the rest. Rest itself ignores an index equal to the
        // current one.
        Rest(nearest < 0 ? null : nearest);
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        // Only Tab or arrow-key navigation sets the flag, so focus gained by a click or
        // programmatically leaves the ring hidden.
        keyboardFocus = e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional;
        // Redraws so the focus ring appears or disappears to match the new flag.
        InvalidateVisual();
    }

    #region drawing

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // The margins come off each side; a 400 × 250 control gives a plot at (46, 30) sized 338 ×
        // 194, and a control too small for the margins gets zero width or height.
        var plot = PlotArea(Bounds.Size);
        DrawAxes(context, plot);
        // Projects a whole series with the current ranges. A null list becomes an empty array, so
        // the length checks below cover both null and empty.
        Point[] Points(IReadOnlyList<ChartPoint>? points) => [.. (points ?? []).Select(point => Project(point, plot, XMin, XMax, YMax, YMin))];
        var period = Points(Series);
        // With no period to draw, the empty note says why.
        if (period.Length == 0)
        {
            // Axes have already been drawn at this point. The note appears only for non-empty
            // text, and nothing else is drawn either way.
            if (EmptyText is { Length: > 0 } words) DrawNote(context, words, plot);
            return;
        }

        // The comparison dashed beneath, then the area, the returns and the period's own line on top.
        if (Points(Comparison) is { Length: > 0 } comparison && ComparisonBrush is { } comparisonBrush)
            context.DrawGeometry(null, new Pen(comparisonBrush, 2, new DashStyle([2.5, 2.5], 0)), ChartCurve.Geometry(comparison));
        DrawArea(context, period, plot);
        if (Points(Returns) is { Length: > 0 } returns && ReturnsBrush is { } returnsBrush)
            context.DrawGeometry(null, new Pen(returnsBrush, 2), ChartCurve.Geometry(returns));
        if (LineBrush is { } line)
            context.DrawGeometry(null, new Pen(line, 2.5), ChartCurve.Geometry(period));
        // The last projected point marks the end. It exists because the empty case returned above.
        DrawEnd(context, period[^1], plot);
        if (NowX is { } nowX) DrawNow(context, nowX, plot);
        // The bounds check means an index beyond the current Snaps list draws no crosshair instead
        // of reading out of range.
        if (snapIndex is { } index && Snaps is { } snaps && index < snaps.Count) DrawCrosshair(context, snaps[index], plot);
        // The focus ring shows only when the keyboard brought focus here.
        if (keyboardFocus && IsFocused && FocusBrush is { } focus)
            context.DrawRectangle(null, new Pen(focus, 2), new RoundedRect(new Rect(Bounds.Size).Deflate(1), 6));
    }

    // Gridlines at the y ticks with their labels left of the plot, and the x tick labels along the bottom.
    private void DrawAxes(DrawingContext context, Rect plot)
    {
        foreach (var tick in YTicks ?? [])
        {
            // Projects the tick value to a pixel row. Rounding and then adding 0.5 puts the
            // 1-pixel line on a pixel centre, so 120.3 becomes 120.5.
            var y = Math.Round(Project(new ChartPoint(XMin, tick.Position), plot, XMin, XMax, YMax, YMin).Y) + 0.5;
            // A tick at exactly zero uses BaselineBrush, and every other tick uses GridBrush. A
            // missing brush skips the line but still draws the label.
            var line = tick.Position == 0 ? BaselineBrush : GridBrush;
            if (line is not null)
                context.DrawLine(new Pen(line, 1), new Point(plot.Left, y), new Point(plot.Right, y));

            // The label is right-aligned 10 pixels left of the plot. Its width is capped at
            // plot.Left − 12 (34 with the default margin), so longer labels end in an ellipsis.
            Text(context, tick.Text, AxisBrush, FontSize, FontWeight.Normal, new Point(plot.Left - 10, y), Anchor.RightMiddle, plot.Left - 12);
        }

        foreach (var tick in XTicks ?? [])
        {
            var x = Project(new ChartPoint(tick.Position, 0), plot, XMin, XMax, YMax, YMin).X;
            // X labels are centred on their tick and sit with their bottom 6 pixels above the
            // control's bottom edge. A width of 0 leaves them untrimmed.
            Text(context, tick.Text, AxisBrush, FontSize, FontWeight.Normal, new Point(x, Bounds.Height - 6), Anchor.CentreBottom, 0);
        }
    }

    /// <summary>
    /// The pixel row of the data value 0. With YMin −50, YMax 50, Bottom 224 and Height 194, it is
    /// 224 − 0.5 × 194 = 127. If YMin is above zero, the row falls below the plot.
    /// </summary>
    private double ZeroLine(Rect plot) => Project(new ChartPoint(XMin, 0), plot, XMin, XMax, YMax, YMin).Y;

    private void DrawArea(DrawingContext context, Point[] period, Rect plot)
    {
        // Both brushes must be solid colours, because only their Color values feed the gradient
        // stops. Otherwise no area is drawn.
        if (AreaTopBrush is not ISolidColorBrush top || AreaBottomBrush is not ISolidColorBrush bottom) return;

        // A vertical fade from the top brush to the bottom brush, closed along the zero line.
        var gradient = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative), GradientStops = [new GradientStop(top.Color, 0), new GradientStop(bottom.Color, 1)] };

        var fill = new StreamGeometry();
        using (var geometry = fill.Open())
        {
            var zero = ZeroLine(plot);
            // The figure starts on the zero line under the first point, follows the period's
            // curve, drops back to the zero line under the last point and closes. The result is a
            // filled band between the line and zero.
            geometry.BeginFigure(new Point(period[0].X, zero), isFilled: true);
            ChartCurve.AppendCurve(geometry, period, false);
            geometry.LineTo(new Point(period[^1].X, zero), isStroked: true);
            geometry.EndFigure(isClosed: true);
        }

        // Fill only, with no pen, so the area has no outline of its own.
        context.DrawGeometry(gradient, null, fill);
    }

    private void DrawEnd(DrawingContext context, Point end, Rect plot)
    {
        var line = LineBrush;
        // Without a line brush there is no end marker, guide or callout.
        if (line is null) return;

        // A dashed guide from the end point down to the zero line.
        if (ShowEndGuide && GuideBrush is { } guide)
            context.DrawLine(new Pen(guide, 1.25, new DashStyle([2.4, 2.4], 0)), end, new Point(end.X, ZeroLine(plot)));

        // Hollow when still open.
        var fill = TipBrush ?? line;
        // An open day gets a TipBrush fill with a LineBrush ring, which reads as hollow. A closed
        // day gets a LineBrush fill with a TipBrush ring. The radius is 5.5 in both cases.
        context.DrawEllipse(EndIsOpen ? fill : line, new Pen(EndIsOpen ? line : fill, 2.5), end, 5.5, 5.5);

        if (EndLabel is { Length: > 0 } label && CalloutBrush is { } cushion)
        {
            var formatted = Format(label, CalloutTextBrush, FontSize + 1, FontWeight.Bold);
            // Adds 9 pixels of padding on each side of the label text; the text is drawn at box.X
            // + 9.
            var width = formatted.Width + 18;
            // Centres the callout on the end point but keeps it inside the plot horizontally. With
            // the plot spanning 46 to 384, a width of 80 and end.X 370, the left edge of 330 is
            // clamped to 304. When the callout is wider than the plot, Math.Max makes the left
            // edge plot.Left.
            var left = Math.Clamp(end.X - width / 2, plot.Left, Math.Max(plot.Left, plot.Right - width));
            // A 24-pixel box whose top is 36 pixels above the end point, leaving 12 pixels between
            // its bottom and the point.
            var box = new Rect(left, end.Y - 36, width, 24);
            context.DrawRectangle(cushion, null, new RoundedRect(box, 6));
            context.DrawText(formatted, new Point(box.X + 9, box.Y + (box.Height - formatted.Height) / 2));
        }
    }

    private void DrawNow(DrawingContext context, double nowX, Rect plot)
    {
        // Only the projected x is used; the y of 0 is irrelevant here.
        var x = Project(new ChartPoint(nowX, 0), plot, XMin, XMax, YMax, YMin).X;
        if (GuideBrush is { } guide)
            context.DrawLine(new Pen(guide, 1.25, new DashStyle([2.4, 2.4], 0)), new Point(x, plot.Top - 4), new Point(x, plot.Bottom));

        if (NowLabel is { Length: > 0 } label)
            Text(context, label, GuideBrush, FontSize, FontWeight.Bold, new Point(x + 6, plot.Top - 8), Anchor.LeftBottom, 0);
    }

    /// <summary>Why the plot has nothing to draw, in a box centred across the plot.</summary>
    private void DrawNote(DrawingContext context, string words, Rect plot)
    {
        var formatted = Format(words, TipTextBrush, FontSize + 2, FontWeight.Normal);
        var width = formatted.Width + 28;
        var height = formatted.Height + 16;
        // Centred horizontally and placed 38% of the way down the plot. Text wider than the plot
        // makes the box run past both plot edges.
        var rect = new Rect(plot.Left + (plot.Width - width) / 2, plot.Top + plot.Height * 0.38, width, height);
        context.DrawRectangle(TipBrush, TipBorderBrush is { } border ? new Pen(border, 1) : null, new RoundedRect(rect, 6));
        context.DrawText(formatted, new Point(rect.X + 14, rect.Y + 8));
    }

    private void DrawCrosshair(DrawingContext context, ChartSnap snap, Rect plot)
    {
        // A vertical rule through the finding.
        var topY = Project(new ChartPoint(snap.X, 0), plot, XMin, XMax, YMax, YMin).X;
        if (BaselineBrush is { } baseline)
            context.DrawLine(new Pen(baseline, 1), new Point(topY, plot.Top), new Point(topY, plot.Bottom));

        if (snap.ComparisonY is { } comparison && ComparisonBrush is { } comparisonBrush)
        {
            var c = Project(new ChartPoint(snap.X, comparison), plot, XMin, XMax, YMax, YMin);
            // The comparison value is drawn as a radius-4.5 dot filled with TipBrush and ringed in
            // the comparison colour, so it reads as hollow.
            context.DrawEllipse(TipBrush, new Pen(comparisonBrush, 2), c, 4.5, 4.5);
        }

        // Returns are drawn before the sales dot, so the sales dot stays on top where the two meet.
        if (snap.ReturnsY is { } returns && ReturnsBrush is { } returnsBrush)
        {
            var r = Project(new ChartPoint(snap.X, returns), plot, XMin, XMax, YMax, YMin);
            // A filled returns dot of radius 4, ringed with TipBrush when set so it stands out
            // from the line beneath.
            context.DrawEllipse(returnsBrush, new Pen(TipBrush ?? returnsBrush, 2), r, 4, 4);
        }

        if (snap.Y is { } y && LineBrush is { } lineBrush)
        {
            var p = Project(new ChartPoint(snap.X, y), plot, XMin, XMax, YMax, YMin);
            // The sales dot is the largest, at radius 5. It is drawn last so it covers the other
            // dots.
            context.DrawEllipse(lineBrush, new Pen(TipBrush ?? lineBrush, 2), p, 5, 5);
        }

        // The tooltip is drawn after the dots, so it covers any dot it overlaps.
        DrawTip(context, snap, topY, plot);
    }

    private void DrawTip(DrawingContext context, ChartSnap snap, double x, Rect plot)
    {
        const double padding = 12, verticalPadding = 9, swatchSize = 14, swatchGap = 8;
        // Every piece of tooltip text is two points larger than the control's FontSize.
        var size = FontSize + 2;

        var title = snap.Title is { Length: > 0 } ? Format(snap.Title, TipStrongBrush, size, FontWeight.Bold) : null;
        var labels = snap.Rows.Select(row => Format(row.Label, TipTextBrush, size, FontWeight.Normal)).ToList();
        var values = snap.Rows.Select(row => Format(row.Value, TipStrongBrush, size, FontWeight.Bold)).ToList();
        // The footer's tone picks UpBrush or DownBrush. Any other tone uses TipTextBrush, and a
        // null brush falls back to Foreground in Format.
        var footer = snap.Footer is { Length: > 0 } words ? Format(words, snap.FooterTone switch { ChartFooterTone.Up => UpBrush, ChartFooterTone.Down => DownBrush, _ => TipTextBrush }, size, FontWeight.Bold) : null;

        // Each row is at least tall enough for its swatch.
        var rowHeight = Math.Max(swatchSize + 7, labels.Count == 0 ? 0 : labels.Max(label => label.Height));
        // Swatch 14, gap 8, the widest label, a gap equal to RightMargin (16) and the widest
        // value. Labels of 60 and values of 40 give 14 + 8 + 60 + 16 + 40 = 138.
        var controlWidth = snap.Rows.Count == 0 ? 0 : swatchSize + swatchGap + labels.Max(label => label.Width) + RightMargin + values.Max(value => value.Width);
        // Adds 12 pixels of padding on each side and enforces a 200-pixel minimum, so 138 becomes
        // 162 and then 200.
        var width = Math.Max(200, Math.Max(controlWidth, Math.Max(title?.Width ?? 0, footer?.Width ?? 0)) + 24);
        // Top and bottom padding of 9, the title plus a 5-pixel gap, the rows, and the footer plus
        // 11 for its rule and gap. A title of 18, two rows of 21 and a footer of 18 give 9 + 23 +
        // 42 + 29 + 9 = 112.
        var height = verticalPadding + (title is null ? 0 : title.Height + 5) + rowHeight * snap.Rows.Count + (footer is null ? 0 : footer.Height + 11) + verticalPadding;

        // To the right of the crosshair unless that would run off the control's edge, in which case to the left.
        var boxX = x + 14 + width > Bounds.Width ? x - width - 14 : x + 14;
        // Near the plot's top, clamped to keep the box above the bottom margin.
        var boxY = Math.Clamp(plot.Top + 8, 0, Math.Max(0, Bounds.Height - height - BottomMargin));

        context.DrawRectangle(TipBrush, TipBorderBrush is { } border ? new Pen(border, 1) : null, new RoundedRect(new Rect(boxX, boxY, width, height), 8));

        var top = boxY + verticalPadding;
        if (title is not null)
        {
            context.DrawText(title, new Point(boxX + padding, top));
            top += title.Height + 5;
        }

        for (var index = 0; index < snap.Rows.Count; index++)
        {
            var row = snap.Rows[index];
            // Comparison rows get a dashed swatch to match the dashed comparison line.
            var dashed = row.Kind == ChartSeriesKind.Comparison;

            // Each row's swatch takes the colour of its series; a row of any other kind uses
            // LineBrush.
            var measure = row.Kind switch
            {
                ChartSeriesKind.Comparison => ComparisonBrush,
                ChartSeriesKind.Returns => ReturnsBrush,
                _ => LineBrush
            };

            // The swatch sits at the vertical middle of the row. Period rows use the period line's
            // 2.5 width, and other rows use 2.
            var rule = top + rowHeight / 2d;
            if (measure is not null)
                context.DrawLine(new Pen(measure, row.Kind == ChartSeriesKind.Period ? 2.5 : 2, dashed ? new DashStyle([2.5, 2.5], 0) : null), new Point(boxX + padding, rule), new Point(boxX + padding + swatchSize, rule));

            // Labels follow the swatch and are centred in the row. Values are right-aligned at the
            // padding from the box's right edge.
            context.DrawText(labels[index], new Point(boxX + padding + swatchSize + swatchGap, top + (rowHeight - labels[index].Height) / 2));
            context.DrawText(values[index], new Point(boxX + width - padding - values[index].Width, top + (rowHeight - values[index].Height) / 2));
            top += rowHeight;
        }

        if (footer is not null)
        {
            if (BaselineBrush is { } above)
                context.DrawLine(new Pen(above, 1), new Point(boxX + padding, top + 5), new Point(boxX + width - padding, top + 5));
            context.DrawText(footer, new Point(boxX + padding, top + 10));
        }
    }

    #endregion

    #region focus

    private void Rest(int? index)
    {
        // An unchanged index, including null to null, does nothing, so there is no repeated
        // announcement or redraw.
        if (snapIndex == index) return;
        snapIndex = index;
        // Updates the accessible name first, then the drawing.
        Announce();
        InvalidateVisual();
    }

    /// <summary>
    /// The accessible name is the rested finding's Description while a valid index is set, and
    /// Summary otherwise.
    /// </summary>
    private void Announce() =>
        AutomationProperties.SetName(this, snapIndex is { } index && Snaps is { } snaps && index < snaps.Count
            ? snaps[index].Description
            : Summary);

    #endregion

    /// <summary>
    /// A null brush falls back to the control's Foreground. Text is laid out left to right in the
    /// current UI culture, using the control's FontFamily.
    /// </summary>
    private FormattedText Format(string text, IBrush? brush, double size, FontWeight weight) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(FontFamily, FontStyle.Normal, weight), size, brush ?? Foreground);

    /// <summary>
    /// Draws a text with the given point as its anchor: the right-middle, centre-bottom or left-bottom of the text.
    /// A positive width cuts a longer text with an ellipsis; zero leaves it whole.
    /// </summary>
    private void Text(DrawingContext context, string text, IBrush? brush, double size, FontWeight weight, Point at, Anchor anchor, double maxWidth)
    {
        // Null or empty text draws nothing.
        if (string.IsNullOrEmpty(text))
            return;
        var formatted = Format(text, brush, size, weight);
        if (maxWidth > 0)
        {
            // With a positive width, the text is held to one line and cut with a character
            // ellipsis.
            formatted.MaxTextWidth = maxWidth;
            formatted.MaxLineCount = 1;
            formatted.Trimming = TextTrimming.CharacterEllipsis;
        }

        // Turns the anchor into a top-left origin. RightMiddle at (36, 120), for text 30 wide and
        // 14 high, gives (6, 113). LeftBottom is the fallback case.
        var origin = anchor switch
        {
            Anchor.RightMiddle => new Point(at.X - formatted.Width, at.Y - formatted.Height / 2),
            Anchor.CentreBottom => new Point(at.X - formatted.Width / 2, at.Y - formatted.Height),
            _ => new Point(at.X, at.Y - formatted.Height),
        };
        context.DrawText(formatted, origin);
    }

    /// <summary>
    /// The anchor points Text understands.
    /// </summary>
    private enum Anchor { RightMiddle, CentreBottom, LeftBottom }
}
