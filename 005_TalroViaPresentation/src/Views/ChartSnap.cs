using System.Collections.Generic;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A snapshot of the chart at one X position. It holds the plotted values,
/// the optional comparison and returns values, and the tooltip content:
/// title, rows, footer with its tone, and a description.
/// </summary>
public sealed record ChartSnap(
    double X,
    double? Y,
    double? ComparisonY,
    string Title,
    IReadOnlyList<ChartTipRow> Rows,
    string Footer,
    ChartFooterTone FooterTone,
    string Description,
    double? ReturnsY = null);
