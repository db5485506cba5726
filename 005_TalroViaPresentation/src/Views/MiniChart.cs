namespace TalroVia.Presentation.Views;

/// <summary>A point on the chart.</summary>
public readonly record struct ChartPoint(double X, double Y);

/// <summary>A labelled position along an axis.</summary>
public readonly record struct ChartTick(double Position, string Text);

/// <summary>One line of the hover tooltip: a label, a value, and the series it belongs to.</summary>
public sealed record ChartTipRow(ChartSeriesKind Kind, string Label, string Value);
