using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Styling;
using Avalonia.Threading;
using TalroVia.Presentation.Theme;

namespace TalroVia.Presentation.Brand;

/// <summary>
/// The wordmark as an endlessly moving dotted channel, used as the loading
/// state. The geometry comes from the <c>BrarivanMarkLowerFlow</c> and
/// <c>BrarivanMarkUpperFlow</c> resources. Where the platform geometry can be
/// reached, a composition visual strokes it directly with a dashed pen every
/// frame. Otherwise both spines are sampled once into polylines, and the
/// dashes are drawn from those polylines segment by segment.
/// </summary>
public sealed partial class BrandLoader : Control
{
    /// <summary>
    /// An unset Channel skips the wide underlay in both drawing paths.
    /// </summary>
    public static readonly StyledProperty<IBrush?> ChannelProperty =
        AvaloniaProperty.Register<BrandLoader, IBrush?>(nameof(Channel));

    public static readonly StyledProperty<bool> HoldStillProperty =
        AvaloniaProperty.Register<BrandLoader, bool>(nameof(HoldStill));

    private const string LowerGeometryKey = "BrarivanMarkLowerFlow";
    private const string UpperGeometryKey = "BrarivanMarkUpperFlow";
    private const double FallbackStep = 3;

    // The two spines are fixed in design space and never change, so their
    // lowered polylines are built once for the process.
    private static BrandLoaderPolyline? lowerLine;
    private static BrandLoaderPolyline? upperLine;

    private CompositionCustomVisual? visual;
    private readonly List<IDisposable> visibilityWatches = new();

    public BrandLoader()
    {
        // The preference is read once at construction; later changes must be pushed through
        // HoldStill.
        HoldStill = ReducedMotion.IsPreferred;
    }

    /// <summary>
    /// The channel drawn beneath the brand stroke of the upper spine. When it
    /// is unset, no channel is drawn.
    /// </summary>
    public IBrush? Channel
    {
        get => GetValue(ChannelProperty);
        set => SetValue(ChannelProperty, value);
    }

    /// <summary>
    /// A static frame with no motion, in which the mark is fully drawn and
    /// nothing moves. Defaults to <see cref="ReducedMotion.IsPreferred"/>.
    /// </summary>
    public bool HoldStill
    {
        get => GetValue(HoldStillProperty);
        set => SetValue(HoldStillProperty, value);
    }

    /// <summary>
    /// Whether the dots are moving now. They do not move while the mark is held
    /// still or while the control is not effectively visible.
    /// </summary>
    public bool IsMoving { get; private set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded axis falls back to 64, the design size, and the control is always square.
        var length = Math.Min(
            double.IsInfinity(availableSize.Width) ? 64 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 64 : availableSize.Height);

        return new Size(length, length);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (visual is not null)
        {
            visual.Size = new Vector(finalSize.Width, finalSize.Height);
        }

        return finalSize;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == HoldStillProperty || change.Property == ChannelProperty)
        {
            SendScene();
        }
    }

    private void OnThemeVariantChanged(object? sender, EventArgs e) => SendScene();

    private sealed class VisibilityObserver : IObserver<bool>
    {
        private readonly BrandLoader loader;
        private bool initial;

        public VisibilityObserver(BrandLoader loader)
        {
            this.loader = loader;
            initial = true;
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(bool value)
        {
            if (initial)
            {
                initial = false;
                return;
            }

            // The first value is the state at subscription time and is skipped; only later changes
            // resend the scene. The post runs it at Send priority on the UI thread, because
            // notifications may not arrive there.
            Dispatcher.UIThread.Post(loader.SendScene, DispatcherPriority.Send);
        }
    }

    private void SendScene()
    {
        if (visual is null)
        {
            return;
        }

        // Hidden controls also stop the clock-driven loop, not only HoldStill.
        IsMoving = !HoldStill && IsEffectivelyVisible;
        visual.Visible = IsEffectivelyVisible;

        // A null scene means a geometry resource is missing, and then nothing is sent, so the
        // visual keeps its previous scene.
        var scene = BuildScene(IsMoving);
        if (scene is not null)
        {
            visual.SendHandlerMessage(scene);
        }
    }

    private BrandLoaderScene? BuildScene(bool animate)
    {
        if (!TryFindGeometry(LowerGeometryKey, out var lower) || !TryFindGeometry(UpperGeometryKey, out var upper))
        {
            return null;
        }

        // Platform geometries come from the resources of the current theme variant, so a theme
        // change rebuilds them.
        var lowerImpl = BrandLoaderPrivateApi.Available ? BrandLoaderPrivateApi.GeometryImpl(lower) : null;
        var upperImpl = BrandLoaderPrivateApi.Available ? BrandLoaderPrivateApi.GeometryImpl(upper) : null;

        BrandLoaderPolyline? lowerLinePoints = null;
        BrandLoaderPolyline? upperLinePoints = null;
        if (lowerImpl is null || upperImpl is null)
        {
            // The static caches are filled only on the first build that lacks the bridge, and are
            // shared by every loader. A failed sample stays null and is retried on the next build.
            lowerLinePoints = lowerLine ??= Sample(lower);
            upperLinePoints = upperLine ??= Sample(upper);
            if (lowerLinePoints is null || upperLinePoints is null)
            {
                return null;
            }
        }

        return new BrandLoaderScene(
            lowerLinePoints,
            upperLinePoints,
            lowerImpl,
            upperImpl,
            FindBrush("BrarivanText1Brush"),
            Channel?.ToImmutable(),
            FindBrush("BrarivanBrandBrush"),
            animate);
    }

    /// <summary>
    /// Lowers a spine into a polyline whose points lie <see cref="FallbackStep"/> apart along it,
    /// for the drawing path that cannot reach the platform geometry. Only a path geometry's figures
    /// can be read from outside the platform; any other geometry, or one with no length, gives
    /// null.
    /// </summary>
    private static BrandLoaderPolyline? Sample(Geometry geometry)
    {
        if (geometry is not PathGeometry path || path.Figures is not { Count: > 0 } figures)
        {
            return null;
        }

        // The figures are flattened into one run of points: curves are cut into short chords.
        var flat = new List<Point>();
        foreach (var figure in figures)
        {
            var current = figure.StartPoint;
            flat.Add(current);
            foreach (var segment in figure.Segments ?? [])
            {
                switch (segment)
                {
                    case LineSegment line:
                        flat.Add(current = line.Point);
                        break;
                    case BezierSegment cubic:
                        for (var i = 1; i <= 16; i++)
                        {
                            var t = i / 16.0;
                            var u = 1 - t;
                            flat.Add(new Point(
                                (u * u * u * current.X) + (3 * u * u * t * cubic.Point1.X) + (3 * u * t * t * cubic.Point2.X) + (t * t * t * cubic.Point3.X),
                                (u * u * u * current.Y) + (3 * u * u * t * cubic.Point1.Y) + (3 * u * t * t * cubic.Point2.Y) + (t * t * t * cubic.Point3.Y)));
                        }

                        current = cubic.Point3;
                        break;
                    case QuadraticBezierSegment quadratic:
                        for (var i = 1; i <= 16; i++)
                        {
                            var t = i / 16.0;
                            var u = 1 - t;
                            flat.Add(new Point(
                                (u * u * current.X) + (2 * u * t * quadratic.Point1.X) + (t * t * quadratic.Point2.X),
                                (u * u * current.Y) + (2 * u * t * quadratic.Point1.Y) + (t * t * quadratic.Point2.Y)));
                        }

                        current = quadratic.Point2;
                        break;
                    case ArcSegment arc:
                        // An arc is taken as its chord: the spines are drawn with Béziers.
                        flat.Add(current = arc.Point);
                        break;
                }
            }
        }

        // The run is walked once and a point is dropped every FallbackStep of its length.
        var points = new List<Point> { flat[0] };
        double length = 0;
        var nextMark = FallbackStep;
        for (var i = 1; i < flat.Count; i++)
        {
            var a = flat[i - 1];
            var b = flat[i];
            var span = Math.Sqrt(((b.X - a.X) * (b.X - a.X)) + ((b.Y - a.Y) * (b.Y - a.Y)));
            while (span > 0 && nextMark <= length + span)
            {
                var blend = (nextMark - length) / span;
                points.Add(new Point(a.X + ((b.X - a.X) * blend), a.Y + ((b.Y - a.Y) * blend)));
                nextMark += FallbackStep;
            }

            length += span;
        }

        if (length <= 0)
        {
            return null;
        }

        // The last point closes the run wherever it ends, so the final segment may be shorter.
        if (points[^1] != flat[^1])
        {
            points.Add(flat[^1]);
        }

        return new BrandLoaderPolyline([.. points], length, FallbackStep);
    }

    private bool TryFindGeometry(string key, out Geometry geometry)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is Geometry found)
        {
            geometry = found;
            return true;
        }

        // The out value is only meaningful when this returns true.
        geometry = null!;
        return false;
    }

    private IImmutableBrush FindBrush(string key)
    {
        if (!this.TryFindResource(key, ActualThemeVariant, out var resource) || resource is not IBrush brush)
        {
            // A missing or non-brush resource draws in transparent rather than failing.
            return Brushes.Transparent.ToImmutable();
        }

        return brush.ToImmutable();
    }
}

/// <summary>
/// The retained-geometry bridge. The platform geometry, the platform drawing
/// context and the context's geometry drawing are reached by reflection. The
/// handles are resolved once, and the bridge is available only when all three
/// are found.
/// </summary>
public static class BrandLoaderPrivateApi
{
    private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Binding passes false for throwing, so a member that is missing or has a different signature
    /// leaves the delegate null and makes Available false instead of throwing.
    /// </summary>
    private static readonly Func<Geometry, IGeometryImpl?>? GeometryGetter = Bind<Func<Geometry, IGeometryImpl?>>(
        typeof(Geometry).GetProperty("PlatformImpl", Flags)?.GetGetMethod(true));

    private static readonly Func<ImmediateDrawingContext, IDrawingContextImpl?>? ContextGetter = Bind<Func<ImmediateDrawingContext, IDrawingContextImpl?>>(
        typeof(ImmediateDrawingContext).GetProperty("PlatformImpl", Flags)?.GetGetMethod(true));

    private static readonly Action<IDrawingContextImpl, IBrush?, IPen?, IGeometryImpl>? DrawGeometryCore = Bind<Action<IDrawingContextImpl, IBrush?, IPen?, IGeometryImpl>>(
        typeof(IDrawingContextImpl).GetMethod("DrawGeometry", Flags, null, [typeof(IBrush), typeof(IPen), typeof(IGeometryImpl)], null));

    public static bool Available => GeometryGetter is not null && ContextGetter is not null && DrawGeometryCore is not null;

    internal static IGeometryImpl? GeometryImpl(Geometry geometry) => GeometryGetter?.Invoke(geometry);

    internal static IDrawingContextImpl? ContextImpl(ImmediateDrawingContext context) => ContextGetter?.Invoke(context);

    internal static void DrawGeometry(IDrawingContextImpl impl, IPen? pen, IGeometryImpl geometry)
    {
        // The brush is always null, so geometry is only stroked, never filled. Callers must check
        // Available first, because the delegate is dereferenced without a test.
        DrawGeometryCore!(impl, null, pen, geometry);
    }

    private static T? Bind<T>(MethodInfo? method) where T : Delegate => method is null ? null : Delegate.CreateDelegate(typeof(T), method, false) as T;
}

internal sealed record BrandLoaderScene(
    BrandLoaderPolyline? Lower,
    BrandLoaderPolyline? Upper,
    IGeometryImpl? LowerImpl,
    IGeometryImpl? UpperImpl,
    IImmutableBrush Text,
    IImmutableBrush? Channel,
    IImmutableBrush Brand,
    bool Animate);

internal sealed class BrandLoaderPolyline
{
    public BrandLoaderPolyline(Point[] points, double length, double step)
    {
        Points = points;
        Length = length;
        Step = step;
    }

    public Point[] Points { get; }
    public double Length { get; }
    public double Step { get; }

    public Point At(double distance)
    {
        if (distance <= 0)
        {
            return Points[0];
        }

        if (distance >= Length)
        {
            return Points[^1];
        }

        // The index always has a next point here, because distance is strictly less than Length.
        // This holds only if Points really are spaced Step apart along the line.
        var index = (int)(distance / Step);
        var a = Points[index];
        var b = Points[index + 1];
        // Points are Step apart except the last segment, which takes whatever length remains. For
        // example, Length 10 with Step 3 gives a final segment of 1, not 3.
        var span = index + 1 == Points.Length - 1 ? Length - index * Step : Step;
        // A zero-length final segment gives blend 0, so this never divides by zero.
        var blend = span <= 0 ? 0 : (distance - index * Step) / span;
        return new Point(a.X + ((b.X - a.X) * blend), a.Y + ((b.Y - a.Y) * blend));
    }
}

/// <summary>
/// The composition half of the loader. Scenes arrive as handler messages and
/// are drawn on every animation frame while they animate. The dash offsets
/// come from <see cref="BrandLoaderTimeline"/>, sampled with the Stopwatch time
/// elapsed since the animation started. A stop message clears the scene.
/// </summary>
internal sealed class BrandLoaderRenderVisual : CompositionCustomVisualHandler
{
    internal static readonly object StopMessage = new();

    private BrandLoaderScene? scene;
    private long startTimestamp;
    private bool animating;

    public override void OnMessage(object message)
    {
        // This compares by reference against the single sentinel instance.
        if (message == StopMessage)
        {
            animating = false;
            scene = null;
            return;
        }

        if (message is not BrandLoaderScene next)
        {
            return;
        }

        var wasAnimating = animating;
        scene = next;
        animating = next.Animate;
        // The clock restarts only on the change from still to moving. Resending a scene while
        // animating, for a theme or brush change, keeps the dots where they are.
        if (animating && !wasAnimating)
        {
            startTimestamp = Stopwatch.GetTimestamp();
        }

        Invalidate();
        if (animating)
        {
            RegisterForNextAnimationFrameUpdate();
        }
    }

    public override void OnAnimationFrameUpdate()
    {
        if (!animating)
        {
            return;
        }

        // The frame callback re-registers itself every frame, and the loop ends once animating is
        // cleared.
        Invalidate();
        RegisterForNextAnimationFrameUpdate();
    }

    public override void OnRender(ImmediateDrawingContext context)
    {
        var scene = this.scene;
        var bounds = GetRenderBounds();
        // The mark is designed in a 64-by-64 box, and side is the uniform scale that fits it into
        // the bounds. Zero-size bounds draw nothing.
        var side = Math.Min(bounds.Width / 64, bounds.Height / 64);
        if (scene is null || side <= 0)
        {
            return;
        }

        double lowerOffset = 0;
        double upperOffset = 0;
        if (scene.Animate)
        {
            // The phase is in [0, 1) and repeats every LoopSeconds. For example, 2.25 s gives 0.75
            // s into the loop, so the phase is 0.5.
            var phase = (Stopwatch.GetElapsedTime(startTimestamp).TotalSeconds % BrandLoaderTimeline.LoopSeconds) / BrandLoaderTimeline.LoopSeconds;
            lowerOffset = BrandLoaderTimeline.LowerOffset(phase);
            upperOffset = BrandLoaderTimeline.UpperOffset(phase);
        }

        // The glyph outline is first fitted into the 64-unit design box. It is then scaled by side
        // and centred on the shorter axis.
        var glyphToDesign = Avalonia.Matrix.CreateScale(1.01849, 1.01849) * Avalonia.Matrix.CreateTranslation(3.4822, -1.8649);
        var toViewport = Avalonia.Matrix.CreateScale(side, side) * Avalonia.Matrix.CreateTranslation((bounds.Width - (64 * side)) / 2, (bounds.Height - (64 * side)) / 2);

        using (context.PushPreTransform(glyphToDesign * toViewport))
        {
            // The exact path needs both platform geometries and the platform context. Otherwise it
            // drops to the polylines, which exist only when the scene was built without the
            // bridge.
            var impl = scene.LowerImpl is not null && scene.UpperImpl is not null && BrandLoaderPrivateApi.Available
                ? BrandLoaderPrivateApi.ContextImpl(context)
                : null;

            if (impl is not null)
            {
                DrawExact(impl, scene, lowerOffset, upperOffset);
                return;
            }

            if (scene.Lower is not null && scene.Upper is not null)
            {
                DrawPolyline(context, scene, lowerOffset, upperOffset);
            }
        }
    }

    private static void DrawExact(IDrawingContextImpl impl, BrandLoaderScene scene, double lowerOffset, double upperOffset)
    {
        BrandLoaderPrivateApi.DrawGeometry(
            impl,
            Pen(scene.Text, 11, BrandLoaderTimeline.LowerDash, BrandLoaderTimeline.LowerGap, lowerOffset),
            scene.LowerImpl!);

        // The channel is drawn wider (19) and before the brand stroke (11), so it shows as a
        // border beneath it. Both share the upper offset so their dashes stay aligned.
        if (scene.Channel is not null)
        {
            BrandLoaderPrivateApi.DrawGeometry(
                impl,
                Pen(scene.Channel, 19, BrandLoaderTimeline.UpperDash, BrandLoaderTimeline.UpperGap, upperOffset),
                scene.UpperImpl!);
        }

        BrandLoaderPrivateApi.DrawGeometry(
            impl,
            Pen(scene.Brand, 11, BrandLoaderTimeline.UpperDash, BrandLoaderTimeline.UpperGap, upperOffset),
            scene.UpperImpl!);
    }

    private static void DrawPolyline(ImmediateDrawingContext context, BrandLoaderScene scene, double lowerOffset, double upperOffset)
    {
        // The dash pattern repeats on the period dash + gap, so the visible
        // windows come from the period at the offset and the one to either side.
        DrawDashes(context, scene.Text, 11, scene.Lower!, BrandLoaderTimeline.LowerDash, BrandLoaderTimeline.LowerGap, lowerOffset);
        if (scene.Channel is not null)
        {
            DrawDashes(context, scene.Channel, 19, scene.Upper!, BrandLoaderTimeline.UpperDash, BrandLoaderTimeline.UpperGap, upperOffset);
        }

        DrawDashes(context, scene.Brand, 11, scene.Upper!, BrandLoaderTimeline.UpperDash, BrandLoaderTimeline.UpperGap, upperOffset);
    }

    private static ImmutablePen Pen(IImmutableBrush brush, double thickness, double dash, double gap, double offset) =>
        new(brush, thickness, new ImmutableDashStyle(new[] { dash, gap }, offset), PenLineCap.Round, PenLineJoin.Miter, 10);

    private static void DrawDashes(ImmediateDrawingContext context, IImmutableBrush brush, double thickness, BrandLoaderPolyline line, double dash, double gap, double offset)
    {
        var pen = new ImmutablePen(brush, thickness, null, PenLineCap.Round, PenLineJoin.Miter, 10);
        var period = dash + gap;

        // Dash and gap values are in units of pen thickness, as the dashed-pen path uses them, so
        // the line length is converted into the same units. For example, a Length of 110 at
        // thickness 11 is 10 units.
        var length = line.Length / thickness;
        for (var index = -1; index <= 1; index++)
        {
            // The three windows start one period before, at and after the offset. With the lower
            // pattern the period is 11.1878. At offset 5.0939, window 0 spans -5.0939..0 and is
            // empty. Window 1 spans 6.0939..11.1878.
            var from = Math.Max(0, (index * period) - offset);
            var to = Math.Min(length, (index * period) - offset + dash);
            // Windows clipped to nothing or to a sliver are skipped so no zero-length round-capped
            // dot appears.
            if (to - from > 1e-6)
            {
                DrawWindow(context, pen, line, from * thickness, to * thickness);
            }
        }
    }

    private static void DrawWindow(ImmediateDrawingContext context, ImmutablePen pen, BrandLoaderPolyline line, double from, double to)
    {
        var previous = line.At(from);
        // This walks the interior vertices strictly inside (from, to). The window ends are
        // interpolated by At, so a dash can start or stop mid-segment.
        for (var index = (int)Math.Floor(from / line.Step) + 1; index * line.Step < to && index < line.Points.Length; index++)
        {
            context.DrawLine(pen, previous, line.Points[index]);
            previous = line.Points[index];
        }

        context.DrawLine(pen, previous, line.At(to));
    }
}
