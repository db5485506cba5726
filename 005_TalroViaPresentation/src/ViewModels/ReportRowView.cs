using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One row of a report view: the cells to show, the drill-through the row leads to when it has
/// one and is worth offering, and whether the row is a totals row the page must keep pinned.</summary>
[EditionFeature(TalroVia.Core.Editions.Feature.ReportFamilies)]
public sealed record ReportRowView(IReadOnlyList<string> Cells, ReportRowDrill? Drill, bool IsClickable, bool IsTotals = false)
{
    /// <summary>The cells of a <i>movement</i> column — one point per day of the window, in order —
    /// that the page draws as a <i>sparkline</i>; empty for a cell that has none.</summary>
    public IReadOnlyList<IReadOnlyList<double>> Series { get; init; } = Array.Empty<IReadOnlyList<double>>();

    /// <summary>The date a row <i>is about</i> — the first date any of its cells carries; empty when no
    /// cell carries one.</summary>
    public DateTimeOffset? At { get; init; }

    /// <summary>Builds the view row from the retrieved row: its cells padded to the view's column count,
    /// the drill offered only when it names a target that can be opened, and totals rows carrying no
    /// drill at all.</summary>
    /// <param name="row">The retrieved row of the report.</param>
    /// <param name="width">The number of columns the view gives the page — a shorter row is padded with
    /// empty cells, a longer one keeps all its cells.</param>
    /// <param name="canOpen">Whether the target of each drill exists on this device (the view's check).</param>
    /// <param name="isTotals">Whether the row is pinned totals.</param>
    public static ReportRowView From(ReportRow row, int width, Func<ReportTarget, bool> canOpen, bool isTotals = false)
    {
        ArgumentNullException.ThrowIfNull(canOpen);
        // The array takes the larger of the view width and the row's own count, so a short row is
        // padded and a long row is never cut; a row of 3 values in a 5-column view gets 2 empty
        // cells.
        var cells = new string[Math.Max(width, row.Values.Count)];
        for (var i = 0; i < cells.Length; i++)
        {
            cells[i] = i < row.Values.Count ? row.Values[i].Text : string.Empty;
        }

        // The row is clickable only when it is not totals, names a real target with a non-blank
        // identifier, and the device can open that target; canOpen is not called for a row that
        // fails the earlier checks.
        var drill = !isTotals
            && row.Drill is { Target: not ReportTarget.None } d
            && !string.IsNullOrWhiteSpace(d.Identifier)
            && canOpen(d.Target);

        // Sized to the cell count so indices line up with cells; entries for padded cells and
        // cells without points stay null.
        var series = new IReadOnlyList<double>[cells.Length];
        for (var i = 0; i < row.Values.Count; i++)
        {
            var points = row.Values[i].Series;
            if (points is { Count: > 0 })
            {
                series[i] = [.. points.Select(point => (double)point)];
            }
        }

        // The first cell carrying a date wins, in column order; later dates are ignored.
        DateTimeOffset? when = null;
        foreach (var cell in row.Values)
        {
            if (cell.At is { } at)
            {
                when = at;
                break;
            }
        }

        // A totals row never carries its drill, even when the retrieved row has one.
        return new ReportRowView(cells, isTotals ? null : row.Drill, drill, isTotals) { Series = series, At = when };
    }
}
