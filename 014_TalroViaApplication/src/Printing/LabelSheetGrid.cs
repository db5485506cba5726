using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// The label positions on one sheet—how many across and down—and the page, margin and
/// label sizes they were fitted from.
///
/// Positions run left to right, top to bottom, 1 through <see cref="PerSheet"/>: the order
/// a cashier reads a label on a shelf, and the order they peel them off the sheet.
/// </summary>
[EditionFeature(Feature.Labels)]
public readonly record struct LabelSheetGrid(
    int Rows,
    int Columns,
    int MarginMicrometres,
    int PageWidthMicrometres,
    int PageHeightMicrometres,
    int LabelWidthMicrometres,
    int LabelHeightMicrometres)
{
    /// <summary>
    /// Positions per sheet; 4 columns by 10 rows gives 40, numbered 1 to 40.
    /// </summary>
    public int PerSheet => Rows * Columns;

    /// <summary>
    /// A grid with no rows or no columns holds no label, and Tile returns no pages for it.
    /// </summary>
    public bool Fits => Rows > 0 && Columns > 0;
}
