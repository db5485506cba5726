using System.Collections.ObjectModel;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Lays out label sheets on A4. Pre-cut packs follow their die-cut grid, and
/// plain labels are tiled as many as fit on the page.
/// </summary>
[EditionFeature(Feature.DirectLabelPrinting)]
public static class LabelSheetPlanner
{
    /// <summary>
    /// 3 mm between plain labels, room to cut them apart.
    /// </summary>
    public const int ScissorsGapMicrometres = 3000;

    /// <summary>The default 5 mm page margin.</summary>
    public const int DefaultMarginMicrometres = 5000;

    /// <summary>
    /// The default 1.5 mm label corner.
    /// </summary>
    public const int DefaultCornerMicrometres = 1500;

    /// <summary>
    /// The pack's die-cut grid as placed cells, with the shop's nudge applied.
    /// Cells before the start label are marked as already used.
    /// </summary>
    public static LabelPageLayout PreCut(
        LabelStock pack,
        int startLabel = 1,
        int nudgeXMicrometres = 0,
        int nudgeYMicrometres = 0)
    {
        ArgumentNullException.ThrowIfNull(pack);
        var grid = pack.Pack ?? throw new ArgumentException(
            "A pre-cut layout needs a stock that carries a die cut.", nameof(pack));
        var perSheet = grid.PerSheet;
        // Clamped into 1..PerSheet, so a start of zero or past the grid still marks a valid cell;
        // with a start of 1 no cell is marked used.
        var firstLabel = Math.Clamp(startLabel, 1, perSheet);

        var cells = new List<LabelPageCell>(perSheet);
        for (var row = 0; row < grid.Rows; row++)
        {
            for (var column = 0; column < grid.Columns; column++)
            {
                // Slots count from 1 along each row, matching the start label's numbering.
                var slot = row * grid.Columns + column + 1;
                // The nudge moves every cell by the same amount, keeping the die-cut pitch.
                var x = grid.OffsetXMicrometres + column * grid.PitchXMicrometres + nudgeXMicrometres;
                var y = grid.OffsetYMicrometres + row * grid.PitchYMicrometres + nudgeYMicrometres;
                cells.Add(new LabelPageCell(
                    slot, x, y, pack.WidthMicrometres, pack.HeightMicrometres,
                    Turned: false, Used: slot < firstLabel));
            }
        }

        return new LabelPageLayout(
            LabelPageKind.PreCut, 210000, 297000,
            new ReadOnlyCollection<LabelPageCell>(cells), perSheet,
            firstLabel, pack.CornerMicrometres, grid.Columns, grid.Rows,
            pack.WidthMicrometres, pack.HeightMicrometres,
            MarginMicrometres: 0, GapMicrometres: 0, Cut: null,
            Orientation: LabelPageOrientation.Upright,
            UprightCount: perSheet, TurnedCount: 0, Refusal: null);
    }

    /// <summary>
    /// As many labels of any size as fit on a sheet inside its margin, tried first
    /// upright and then turned, and keeping whichever orientation fits more. A
    /// tie stays upright. When nothing fits, the layout carries a refusal.
    /// </summary>
    public static LabelPageLayout Plain(
        int labelWidth,
        int labelHeight,
        LabelCutStyle cut,
        int marginMicrometres = DefaultMarginMicrometres,
        int cornerMicrometres = DefaultCornerMicrometres)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(labelWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(labelHeight, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(marginMicrometres);

        // A ruler cut has no gap, so labels touch and more can fit.
        var gap = cut == LabelCutStyle.Ruler ? 0 : ScissorsGapMicrometres;
        var upright = Arrange(labelWidth, labelHeight, marginMicrometres, gap, turned: false);
        var turned = Arrange(labelHeight, labelWidth, marginMicrometres, gap, turned: true);
        // Strictly greater, so a tie keeps the upright layout.
        var orientation = turned.Count > upright.Count ? LabelPageOrientation.Turned : LabelPageOrientation.Upright;
        var chosen = orientation == LabelPageOrientation.Turned ? turned : upright;

        return new LabelPageLayout(
            LabelPageKind.Plain, 210000, 297000,
            chosen.Cells, chosen.Count, StartLabel: 1, cornerMicrometres,
            chosen.Columns, chosen.Rows, labelWidth, labelHeight,
            marginMicrometres, gap, cut, orientation,
            upright.Count, turned.Count,
            chosen.Count == 0 ? new LabelPageRefusal(
                labelWidth, labelHeight,
                210000 - 2 * marginMicrometres,
                297000 - 2 * marginMicrometres,
                marginMicrometres) : null);
    }

    /// <summary>
    /// How many sheets a label run fills, and where the next run starts. A
    /// pre-cut sheet holds a fixed die-cut grid, so the last one can be partly
    /// left for the next run; a plain run always starts at the first label.
    /// </summary>
    public static LabelRunPages Pages(LabelPageLayout layout, int labelCount)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentOutOfRangeException.ThrowIfNegative(labelCount);

        // A layout that fits nothing needs no sheets, and the next run starts at label 1.
        if (!layout.Fits)
        {
            return new LabelRunPages(0, 1);
        }

        if (layout.Kind == LabelPageKind.Plain)
        {
            // Plain sheets are always filled from the first label, so a partial last sheet is not
            // carried over.
            return new LabelRunPages(CeilingDivide(labelCount, layout.PerSheet), 1);
        }

        if (labelCount == 0)
        {
            // An empty run uses no sheets and leaves the pre-cut start label as it was.
            return new LabelRunPages(0, layout.StartLabel);
        }

        // Position of the run's last label, counted from the first sheet's first
        // cell; the next run starts on the cell after it.
        var lastLabelIndex = layout.StartLabel - 1L + labelCount;
        // Ceiling of the last index over the sheet size. Start 4 with 8 labels gives index 11, so
        // two sheets, and the next start is 2.
        var sheets = (int)((lastLabelIndex + layout.PerSheet - 1) / layout.PerSheet);
        // Wraps to 1 when the run ends on a sheet's last cell. With 10 per sheet, start 4 and 7
        // labels, the last index is 10, so one sheet and the next run starts at 1.
        var startLabel = (int)((lastLabelIndex - 1) % layout.PerSheet + 1) % layout.PerSheet + 1;
        return new LabelRunPages(sheets, startLabel);
    }

    private static int CeilingDivide(int count, int per) => (count + per - 1) / per;

    // Cut from the printable width (210 mm minus the margin each side, plus the
    // gap the last cell has no neighbour to pay for), then the same again for the
    // height. Transposing the two arguments turns the orientation.
    private static Grid Arrange(int cellWidth, int cellHeight, int margin, int gap, bool turned)
    {
        // A 60 mm label with a 3 mm gap and 5 mm margin gives (200000 + 3000) / 63000 = 3 columns.
        // Adding the gap back lets the last column fit exactly.
        var columns = Math.Max(0, (210000 - 2 * margin + gap) / (cellWidth + gap));
        var rows = Math.Max(0, (297000 - 2 * margin + gap) / (cellHeight + gap));
        if (columns == 0 || rows == 0)
        {
            return new Grid(0, 0, Array.Empty<LabelPageCell>());
        }

        var blockWidth = columns * cellWidth + (columns - 1) * gap;
        var blockHeight = rows * cellHeight + (rows - 1) * gap;
        // Centres the block on the page, so any leftover width or height splits evenly, rounding
        // down by integer division.
        var left = (210000 - blockWidth) / 2;
        var bottom = (297000 - blockHeight) / 2;

        var cells = new List<LabelPageCell>(columns * rows);
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                cells.Add(new LabelPageCell(
                    row * columns + column + 1,
                    left + column * (cellWidth + gap),
                    bottom + row * (cellHeight + gap),
                    cellWidth, cellHeight, turned, Used: false));
            }
        }

        return new Grid(columns, rows, new ReadOnlyCollection<LabelPageCell>(cells));
    }

    private readonly record struct Grid(
        int Columns, int Rows, IReadOnlyList<LabelPageCell> Cells)
    {
        public int Count => Columns * Rows;
    }
}
