using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// Painted picture of an exact label plan. It is not an emulator.
///
/// Its size is computed by the same painter that printing uses.
/// </summary>
[EditionFeature(Feature.Labels)]
public sealed class LabelPlanPicture : Control
{
    public static readonly StyledProperty<LabelPicturePlan?> PlanProperty =
        AvaloniaProperty.Register<LabelPlanPicture, LabelPicturePlan?>(nameof(Plan));

    public static readonly StyledProperty<double> MaximumZoomProperty =
        AvaloniaProperty.Register<LabelPlanPicture, double>(nameof(MaximumZoom), 4d);

    public static readonly StyledProperty<bool> ShowPaperProperty =
        AvaloniaProperty.Register<LabelPlanPicture, bool>(nameof(ShowPaper), true);

    public static readonly StyledProperty<double> CornerProperty =
        AvaloniaProperty.Register<LabelPlanPicture, double>(nameof(Corner), 4d);

    /// <summary>
    /// Actual on-screen size per printed dot, relative to life size, as
    /// computed by the last layout pass. Exposed so the designer can
    /// show the exact zoom percentage in its caption: the rendered
    /// number, not a recreated slider value that can drift from it.
    /// </summary>
    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<LabelPlanPicture, double>(
            nameof(Zoom), 1d, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    static LabelPlanPicture()
    {
        // Paper and corner only change painting, so they do not trigger a new measure.
        AffectsMeasure<LabelPlanPicture>(PlanProperty, MaximumZoomProperty);
        AffectsRender<LabelPlanPicture>(PlanProperty, ShowPaperProperty, CornerProperty);
    }

    public LabelPicturePlan? Plan
    {
        get => GetValue(PlanProperty);
        set => SetValue(PlanProperty, value);
    }

    public double MaximumZoom
    {
        get => GetValue(MaximumZoomProperty);
        set => SetValue(MaximumZoomProperty, value);
    }

    public double Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public bool ShowPaper
    {
        get => GetValue(ShowPaperProperty);
        set => SetValue(ShowPaperProperty, value);
    }

    public double Corner
    {
        get => GetValue(CornerProperty);
        set => SetValue(CornerProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var plan = Plan;
        if (plan is null) return default;

        var dots = LabelPlanPainter.LogicalDots(plan.Plan);
        var lifeSize = LabelPlanPainter.LifeSizeScale(plan.Plan);
        // With unbounded space, for example inside a ScrollViewer, the target becomes the plan at
        // maximum zoom instead of infinity.
        var targetWidth = double.IsInfinity(availableSize.Width)
            ? dots.Width * lifeSize * MaximumZoom
            : availableSize.Width;
        var targetHeight = double.IsInfinity(availableSize.Height)
            ? dots.Height * lifeSize * MaximumZoom
            : availableSize.Height;
        // The scale is the smaller of what fits both axes and the maximum zoom. MaximumZoom is
        // floored at 0.1 so a zero or negative value cannot collapse the picture.
        double scale = Math.Min(
            Math.Min(targetWidth / dots.Width, targetHeight / dots.Height),
            lifeSize * Math.Max(0.1, MaximumZoom));
        // The scale is snapped after clamping, so the final size and reported zoom come from the
        // snapped value, not the fit.
        scale = LabelPlanPainter.SnapToWholeModules(
            plan.Plan,
            scale,
            TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d);

        // Zoom is reported relative to life size, so a scale of twice the life-size scale reads as
        // 2. Changes under 0.005 are ignored so rounding from snapping does not keep reposting.
        var zoom = scale / lifeSize;
        // Zoom is set through a dispatcher post rather than during measure. Setting a bound
        // property inside a layout pass would run from within layout, and SetCurrentValue keeps
        // any binding on Zoom in place.
        if (Math.Abs(Zoom - zoom) > 0.005)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => SetCurrentValue(ZoomProperty, zoom),
                Avalonia.Threading.DispatcherPriority.Loaded);

        // At least one pixel each way keeps the control from measuring to zero.
        return new Size(
            Math.Max(1d, dots.Width * scale),
            Math.Max(1d, dots.Height * scale));
    }

    public override void Render(DrawingContext context)
    {
        if (Plan is not { } plan)
            return;

        // The label's paper under its ink, then the plan replayed as it prints.
        var bounds = new Rect(Bounds.Size);
        if (ShowPaper)
            context.DrawRectangle(Brushes.White, new Pen(Brushes.Gray), bounds, Corner, Corner);
        LabelPlanPainter.Draw(context, plan, bounds);
    }
}
