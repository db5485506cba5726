/*
 * Holds a value series and three brushes as styled properties, and offers a static helper that
 * turns a series into points inside a rectangle. Plot spaces the points evenly across the width.
 * It scales each value against the largest value, with zero as the floor, so the largest value
 * lands one unit below the top and zero lands one unit above the bottom.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace TalroVia.Presentation.Brand;

public sealed class Sparkline : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>?> ValuesProperty =
        AvaloniaProperty.Register<Sparkline, IReadOnlyList<double>?>(nameof(Values));

    public static readonly StyledProperty<IBrush?> LineBrushProperty =
        AvaloniaProperty.Register<Sparkline, IBrush?>(nameof(LineBrush));

    public static readonly StyledProperty<IBrush?> AreaBrushProperty =
        AvaloniaProperty.Register<Sparkline, IBrush?>(nameof(AreaBrush));

    public static readonly StyledProperty<IBrush?> BaselineBrushProperty =
        AvaloniaProperty.Register<Sparkline, IBrush?>(nameof(BaselineBrush));

    static Sparkline()
    {
        // Registering these with AffectsRender means a change to any of them invalidates the
        // control's visual so that it is repainted.
        AffectsRender<Sparkline>(ValuesProperty, LineBrushProperty, AreaBrushProperty, BaselineBrushProperty);
    }

    public IReadOnlyList<double>? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public IBrush? LineBrush
    {
        get => GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    public IBrush? AreaBrush
    {
        get => GetValue(AreaBrushProperty);
        set => SetValue(AreaBrushProperty, value);
    }

    public IBrush? BaselineBrush
    {
        get => GetValue(BaselineBrushProperty);
        set => SetValue(BaselineBrushProperty, value);
    }

    public static Point[] Plot(IReadOnlyList<double> values, Rect area)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Fewer than two values cannot form a line, and an empty area has nowhere to place points,
        // so an empty array is returned instead of throwing.
        if (values.Count < 2 || area.Width <= 0 || area.Height <= 0)
        {
            return [];
        }

        // Because the maximum starts at zero, it is never negative; when no value is positive, the
        // check below puts every point on the bottom line and avoids dividing by zero.
        double maximum = 0;
        foreach (double value in values)
        {
            maximum = Math.Max(maximum, value);
        }

        // One unit is kept free at the top and one at the bottom; the clamp keeps a positive range
        // when the area is two units high or less.
        double usable = Math.Max(area.Height - 2, 1);
        // For example, a width of 100 with five values gives a step of 25, so the x positions are
        // 0, 25, 50, 75 and 100.
        double step = area.Width / (values.Count - 1);
        Point[] points = new Point[values.Count];
        for (int index = 0; index < values.Count; index++)
        {
            double height = maximum <= 0 ? 0 : values[index] / maximum * usable;
            // With a height of 20 and a maximum of 10, usable is 18, so a value of 5 gives y = 20
            // - 1 - 9 = 10, and a value of 10 gives y = 1.
            points[index] = new Point(index * step, area.Height - 1 - height);
        }

        return points;
    }
}
