/*
 * Defines the sales report family as eight report tabs. Each tab names its report by id and fixes
 * its column widths in pixels, keyed by zero-based column index. One tab offers category and brand
 * variants. Another attaches a figure delegate that closes over the localiser and formatter and
 * passes them, with the sheet it receives, to HourlyChart. The chart reads the hour label from
 * column 0 and the sales amount from column 2, scales the bars to the busiest hour and flags hours
 * below a third of it as quiet.
 */
using Avalonia.Controls;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The sales report family: its eight report tabs with their column widths, the category/brand
/// variant of the breakdown, and the hour-of-day bar chart.
/// </summary>
[EditionFeature(Feature.ReportFamilies)]
public static class SalesReportsPage
{
    /// <summary>An hour under this share of the busiest hour is drawn as quiet.</summary>
    private const double QuietShare = 1.0 / 3.0;

    public static ReportFamilyDefinition Definition(ILocaliser localiser, IValueFormatter formatter)
    {
        // Both are checked here because the figure delegate captures them, so a null would
        // otherwise surface only when the hourly chart is built.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        return new ReportFamilyDefinition(
            ReportFamily.Sales,
            Tabs:
            [
                ReportTabDefinition.Report(ReportId.For("RPT-SAL-001"), new ReportTabOptions { ColumnWidths = Widths(210, 130, 90, 130, 120, 120, 140) }),
                ReportTabDefinition.Report(ReportId.For("RPT-SAL-004"), new ReportTabOptions { ColumnWidths = Widths(290, 150, 130, 140, 140, 130, 90) }),
                ReportTabDefinition.Report(ReportId.For("RPT-SAL-005"), new ReportTabOptions
                {
                    ColumnWidths = Widths(240, 100, 150, 150, 130, 100),
                    Variants =
                    [
                        new ReportVariant("category", ReportsSalesStringKeys.VariantCategory),
                        new ReportVariant("brand", ReportsSalesStringKeys.VariantBrand),
                    ],
                }),
                ReportTabDefinition.Report(ReportId.For("RPT-SAL-013"), new ReportTabOptions
                {
                    Figure = sheet => HourlyChart(sheet, localiser, formatter),
                    ColumnWidths = Widths(130, 90, 150, 130),
                }),
                ReportTabDefinition.Report(ReportId.For("RPT-SAL-009"), new ReportTabOptions { ColumnWidths = Widths(220, 110, 150, 150) }),
                ReportTabDefinition.Report(ReportId.For("RPT-SAL-007"), new ReportTabOptions { ColumnWidths = Widths(210, 100, 90, 140, 120, 120, 140, 120) }),
                ReportTabDefinition.Report(ReportId.For("RPT-SAL-020"), new ReportTabOptions { ColumnWidths = Widths(170, 120, 150, 260, 90, 120, 130, 110, 100, 140) }),
                ReportTabDefinition.Report(ReportId.For("RPT-SAL-003"), new ReportTabOptions { ColumnWidths = Widths(150, 130, 100, 200, 150, 80, 170) }),
            ],
            6,
            ReportPreset.ThisMonth);
    }

    /// <summary>
    /// Keys each width by its position, so every column from the first gets an entry: Widths(130,
    /// 90, 150, 130) yields {0: 130, 1: 90, 2: 150, 3: 130}.
    /// </summary>
    private static Dictionary<int, double> Widths(params double[] pixels) =>
        pixels.Select((width, index) => (width, index)).ToDictionary(pair => pair.index, pair => pair.width);

    /// <summary>The hour-of-day page's own figure: a bar per hour of its sales, the busiest hour named
    /// in the summary and hours under a third of the peak drawn as quiet. <c>null</c> when the sheet has
    /// no rows, lacks the sales column, or no hour has sales.</summary>
    public static Control? HourlyChart(ReportSheet sheet, ILocaliser localiser, IValueFormatter formatter)
    {
        // Fewer than three headings means there is no column at index 2, which holds the sales
        // amounts the bars are sized from.
        if (sheet.Body.Count == 0 || sheet.Headings.Count <= 2)
        {
            return null;
        }

        // A cell with no number counts as zero when finding the peak.
        var peak = (double)sheet.Body.Max(row => row.Values[2].Number ?? 0m);
        // A peak of zero or below means no hour has positive sales, so there is nothing to scale
        // the bars against.
        if (peak <= 0)
        {
            return null;
        }

        var points = sheet.Body
            .Select(row =>
            {
                var value = (double)(row.Values[2].Number ?? 0m);
                // A bar is quiet when its value is below a third of the peak: with a peak of 900,
                // an hour of 299 is quiet and one of 300 is not.
                return new ReportBarPoint(row.Values[0].Text, value, row.Values[2].Text, value < peak * QuietShare, true);
            })
            .ToList();

        // The peak is the maximum of these same values, so at least one point matches and First
        // cannot throw; when hours tie, the earliest row is named as the busiest.
        var busy = points.First(point => point.Value >= peak);
        // Axis values are rounded to whole numbers before they are formatted as counts.
        var chart = new BarChart
        {
            Height = 170,
            Points = points,
            Text = new ReportFrameText(localiser),
            AxisFormatter = value => formatter.Count((long)Math.Round(value)),
            PeakLegend = localiser.Text(ReportsSalesStringKeys.ChartBusiest),
            QuietLegend = localiser.Text(ReportsSalesStringKeys.ChartQuiet),
            Summary = localiser.Text(ReportsSalesStringKeys.ChartSummary,
                new Dictionary<string, string> { ["hour"] = busy.Label, ["amount"] = busy.ValueText }),
        };
        // The title sits above the chart and takes its look from the section style class.
        var caption = new TextBlock { Text = localiser.Text(ReportsSalesStringKeys.ChartTitle) };
        caption.Classes.Add("section");
        caption.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        return new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical, Children = { caption, chart } };
    }
}
