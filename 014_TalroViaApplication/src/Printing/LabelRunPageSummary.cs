using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// What a label run will print on—sheets, not labels.
///
/// A label printer's question is never how many labels, it is how many sheets, because a
/// sheet stops the machine as surely as a roll running out, and it is the number on the
/// packet. <see cref="LabelSheetPlanner"/> already knows the first sheet and the last from
/// the start position; this adds the result a counter or a shelf edge actually wants—how
/// many pages there are, and how many labels land on each.
///
/// <para>
/// Pure and synchronous, for the same reason: the screen shows it while the cashier is still
/// choosing, and nothing has to await to know it. It reports what the planner prints—a run
/// with no sheets reports none, and the empty spaces it leaves are counted rather than
/// printed again.
/// </para>
/// </summary>
[EditionFeature(Feature.Labels)]
public sealed record LabelRunPageSummary(
    int Sheets,
    int PerSheet,
    int Columns,
    int Rows,
    int StartLabel,
    int LabelsInRun,
    int FirstPageLabels,
    int LastPageLabels)
{
    /// <summary>
    /// Pages between the first and the last. Zero for a one- or two-sheet run, because
    /// the start position for the first and whatever is left for the last leave nothing
    /// whole in between.
    /// </summary>
    public int MiddlePages => Math.Max(0, Sheets - 2);

    /// <summary>
    /// Spaces left on the final sheet—what the next run's start position is set to.
    /// Zero for a run with no sheets.
    /// </summary>
    public int EmptyOnLastPage =>
        // On a one-sheet run the first page and the last are the same sheet, so the part
        // of it before the start position is not counted as left over.
        Sheets == 0
            ? 0
            : PerSheet - LastPageLabels - (Sheets == 1 ? (StartLabel - 1) : 0);

    /// <summary>
    /// Sheets, labels per sheet and where it starts, for a run of <paramref name="layout"/>
    /// printing <paramref name="labelsInRun"/> labels.
    /// </summary>
    public static LabelRunPageSummary Of(LabelPageLayout layout, int labelsInRun)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentOutOfRangeException.ThrowIfNegative(labelsInRun);

        var pages = LabelSheetPlanner.Pages(layout, labelsInRun);
        // A run the planner gives no sheets gets zero on every page, so EmptyOnLastPage and Fill
        // report nothing rather than a partly filled sheet.
        if (pages.Sheets == 0)
        {
            return new LabelRunPageSummary(0, layout.PerSheet, layout.Columns, layout.Rows,
                layout.StartLabel, labelsInRun, 0, 0);
        }

        // FreeFromStart is the room the start position leaves on the first sheet, so a short run
        // fills only part of it; 5 labels with 12 free puts 5 on the first page.
        var onFirst = Math.Min(labelsInRun, layout.FreeFromStart);
        // The last page takes what the first sheet and the whole middle sheets did not: 30 labels,
        // 10 free on the first, 12 per sheet and 3 sheets gives 30 - 10 - 12 = 8.
        var onLast = pages.Sheets == 1
            ? onFirst
            : labelsInRun - layout.FreeFromStart - ((pages.Sheets - 2) * layout.PerSheet);

        return new LabelRunPageSummary(
            pages.Sheets, layout.PerSheet, layout.Columns, layout.Rows,
            layout.StartLabel, labelsInRun, onFirst, onLast);
    }

    /// <summary>
    /// The first position that takes a label and how many it takes, for sheet
    /// <paramref name="page"/> of this run—what the preview draws.
    /// </summary>
    public (int Start, int Count) Fill(int page)
    {
        // A page outside the run draws nothing, starting from position 1, so the preview can ask
        // for any page without a range check of its own.
        if (page < 0 || page >= Sheets)
            return (1, 0);

        // Only the first sheet honours the start position; every later sheet begins at position 1
        // and is full unless it is the last.
        return page switch
        {
            0 => (StartLabel, FirstPageLabels),
            _ => (1, page == Sheets - 1 ? LastPageLabels : PerSheet),
        };
    }
}
