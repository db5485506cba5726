using System.Collections.Immutable;
using Avalonia;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The smooth line drawn through a chart's data points.
/// </summary>
public static class ChartCurve
{
    /// <summary>
    /// Gets the two Bezier control points that join each pair of neighbouring
    /// points.
    /// </summary>
    /// <remarks>
    /// One entry per gap between neighbours, so there is one fewer entry than
    /// there are points; an empty (or single-point) list gives back nothing.
    /// Each gap gets two control points a third of its horizontal run in from
    /// its ends, along the tangent at that end. The tangents average the
    /// slopes on either side of each point, limited (the Fritsch-Carlson
    /// trick) so that a steep drop next to a flat stretch cannot push the
    /// line above or below the two points it joins - the chart eases past a
    /// maximum instead of overshooting it.
    /// </remarks>
    public static IReadOnlyList<(Point First, Point Second)> Controls(
        IReadOnlyList<Point> points)
    {
        ArgumentNullException.ThrowIfNull(points);

        int count = points.Count;
        if (count < 2)
            return [];

        // run, slopes and tangents are indexed by gap except tangents, which is by point: gap i
        // joins points i and i+1, and its end tangents are tangents[i] and tangents[i+1].
        double[] run = new double[count - 1];
        double[] slopes = new double[count - 1];
        double[] tangents = new double[count];

        for (int i = 0; i < count - 1; i++)
        {
            run[i] = points[i + 1].X - points[i].X;
            // Two points at the same X give a zero run; treating that gap as flat avoids a
            // division by zero, and its control points then sit on its end points because a third
            // of zero is zero.
            slopes[i] = run[i] == 0
                ? 0
                : (points[i + 1].Y - points[i].Y) / run[i];
        }

        // The end points have only one neighbouring gap, so they take that gap's slope as their
        // tangent.
        tangents[0] = slopes[0];
        tangents[count - 1] = slopes[count - 2];
        for (int i = 1; i < count - 1; i++)
            tangents[i] = slopes[i - 1] * slopes[i] <= 0
                // A flat stretch either side, or two opposite slopes, is a
                // turning point on the chart: hold the line flat through it.
                ? 0
                : (slopes[i - 1] + slopes[i]) / 2;

        // This pass runs left to right and may cut back tangents[i + 1], which the next gap then
        // reads as its own first tangent, so each gap sees the already eased value.
        for (int i = 0; i < count - 1; i++)
        {
            if (slopes[i] == 0)
            {
                // A flat gap joins two equal points and must stay flat so
                // it cannot overshoot whatever its ends do.
                tangents[i] = tangents[i + 1] = 0;
                continue;
            }

            // Ratios of tangent to slope, for example a tangent of 6 on a slope of 2 gives 3; with
            // both ratios at 3 the length is 18, above 9, so each is scaled by 3 / sqrt(18), about
            // 0.71.
            double firstRatio = tangents[i] / slopes[i];
            double secondRatio = tangents[i + 1] / slopes[i];
            double length = firstRatio * firstRatio + secondRatio * secondRatio;

            // On or inside a circle of radius 3 the cubic stays between its
            // ends; cutting the tangents back onto that circle keeps its
            // direction but eases the line past an extreme instead of beyond.
            if (length > 9)
            {
                double ease = 3 / Math.Sqrt(length);
                tangents[i] = ease * firstRatio * slopes[i];
                tangents[i + 1] = ease * secondRatio * slopes[i];
            }
        }

        var controls = new List<(Point, Point)>(count - 1);
        for (int i = 0; i < count - 1; i++)
        {
            // Control points a third of the run in, moved by tangent times that third, make the
            // cubic leave and arrive along the tangent; for a run of 30 the first control sits 10
            // to the right of its point.
            double third = run[i] / 3;
            controls.Add((
                new Point(points[i].X + third, points[i].Y + tangents[i] * third),
                new Point(points[i + 1].X - third, points[i + 1].Y - tangents[i + 1] * third)));
        }
        return controls;
    }

    /// <summary>
    /// Gets the geometry of the curve through the points, starting from the
    /// first point.
    /// </summary>
    public static StreamGeometry Geometry(IReadOnlyList<Point> points)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext shape = geometry.Open())
        {
            // Geometry always starts a new figure and leaves it open, so the curve is stroked but
            // not closed back to its first point.
            AppendCurve(shape, points, startsFigure: true);
            shape.EndFigure(false);
        }
        return geometry;
    }

    /// <summary>
    /// Appends the curve through the points to an open geometry, either as
    /// the start of a new figure or as a continuation of one already in
    /// progress.
    /// </summary>
    public static void AppendCurve(
        StreamGeometryContext shape, IReadOnlyList<Point> points, bool startsFigure)
    {
        ArgumentNullException.ThrowIfNull(shape);
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0)
            return;

        // When continuing a figure, a straight line joins the current end of the figure to the
        // first point before the curve begins.
        if (startsFigure)
            shape.BeginFigure(points[0], false);
        else
            shape.LineTo(points[0]);

        IReadOnlyList<(Point First, Point Second)> controls = Controls(points);
        // A single point gives no controls, so only the starting figure or line is drawn.
        for (int i = 0; i < controls.Count; i++)
            shape.CubicBezierTo(controls[i].First, controls[i].Second, points[i + 1]);
    }
}
