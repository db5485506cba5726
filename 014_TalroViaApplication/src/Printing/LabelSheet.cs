using System.Collections.ObjectModel;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Fits a <see cref="LabelTemplate"/> to a page as a <see cref="LabelSheetGrid"/>, and lays
/// rendered labels out on pages of that grid.
/// </summary>
[EditionFeature(Feature.Labels)]
public static class LabelSheet
{
    /// <summary>
    /// An A4 sheet, and the margin kept clear on every edge.
    /// </summary>
    public const int A4WidthMicrometres = 210_000;
    public const int A4HeightMicrometres = 297_000;
    public const int SheetMarginMicrometres = 5_000;

    /// <summary>
    /// What fits on a page of this size when every label is laid out alike: as many columns
    /// and rows as the page has room for, subject to the template's own count across, with
    /// the margin kept clear on every edge.
    /// </summary>
    public static LabelSheetGrid Fit(
        LabelTemplate template,
        int pageWidthMicrometres = A4WidthMicrometres,
        int pageHeightMicrometres = A4HeightMicrometres,
        int marginMicrometres = SheetMarginMicrometres)
    {
        ArgumentNullException.ThrowIfNull(template);

        // The margin is taken off both edges, so an A4 width of 210,000 with 5,000 margins leaves
        // 200,000 to fill.
        var usableWidthMicrometres = pageWidthMicrometres - 2 * marginMicrometres;
        var usableHeightMicrometres = pageHeightMicrometres - 2 * marginMicrometres;

        // Integer division drops any part label; 200,000 across with 63,500-wide labels gives 3
        // columns. A zero or negative size gives no columns rather than dividing by zero.
        int columns = template.WidthMicrometres > 0
            ? usableWidthMicrometres / template.WidthMicrometres
            : 0;
        int rows = template.HeightMicrometres > 0
            ? usableHeightMicrometres / template.HeightMicrometres
            : 0;

        // The template's count across only ever lowers the fitted count, never raises it past what
        // the page holds.
        if (template.LabelsAcross > 0)
            columns = Math.Min(columns, template.LabelsAcross);

        // A margin wider than half the page leaves negative room, and so a negative count, which
        // is clamped to zero so the grid reports that nothing fits.
        return new LabelSheetGrid(
            Math.Max(0, rows), Math.Max(0, columns),
            marginMicrometres, pageWidthMicrometres, pageHeightMicrometres,
            template.WidthMicrometres, template.HeightMicrometres);
    }

    /// <summary>
    /// Lay the labels out across as many pages as they need, in label order.
    ///
    /// Every page is rendered at the same size—the grid's page—with the leftover positions
    /// blank.
    /// </summary>
    public static IReadOnlyList<MonochromeBitmap> Tile(
        IReadOnlyList<MonochromeBitmap> labels,
        LabelSheetGrid grid,
        int dotsPerInch)
    {
        ArgumentNullException.ThrowIfNull(labels);
        ArgumentOutOfRangeException.ThrowIfLessThan(dotsPerInch, 1);

        if (!grid.Fits || labels.Count == 0)
            return [];

        int pageWidth = LabelCanvas.Dots(grid.PageWidthMicrometres, dotsPerInch);
        int pageHeight = LabelCanvas.Dots(grid.PageHeightMicrometres, dotsPerInch);
        int margin = LabelCanvas.Dots(grid.MarginMicrometres, dotsPerInch);
        int labelWidth = LabelCanvas.Dots(grid.LabelWidthMicrometres, dotsPerInch);
        int labelHeight = LabelCanvas.Dots(grid.LabelHeightMicrometres, dotsPerInch);

        var pages = new List<MonochromeBitmap>();
        MonochromeCanvas? page = null;

        for (int i = 0; i < labels.Count; i++)
        {
            // Labels fill positions in order and wrap onto a new page every PerSheet labels; with
            // 40 per sheet, label 41 starts page two at position 0.
            int position = i % grid.PerSheet;
            if (position == 0)
            {
                // The page in progress is kept only when the next one begins, and the last one
                // after the loop, so no empty page is ever added.
                if (page is not null)
                    pages.Add(page.ToBitmap());
                page = new MonochromeCanvas(pageWidth, pageHeight);
            }

            int row = position / grid.Columns;
            int column = position % grid.Columns;
            // Labels sit edge to edge from the top-left margin with no gap between them, matching
            // the unspaced grid Fit measured.
            page!.Blit(labels[i], margin + column * labelWidth, margin + row * labelHeight);
        }

        if (page is not null)
            pages.Add(page.ToBitmap());

        return new ReadOnlyCollection<MonochromeBitmap>(pages);
    }
}
