using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Suppliers;

/// <summary>
/// One column of the supplier table: its heading and its width. The width is fixed and explicit, so
/// the heading and every body cell share the exact same track.
/// </summary>
public sealed record SupplierTableColumn(string Header, double Width, bool IsRight = false, bool SortsByDate = false);

/// <summary>
/// One table cell. It may carry a second line of text <see cref="Detail" />, and both lines may carry
/// a tone and the cell a status pill, which is why a cell is a model and not bare text.
/// </summary>
public sealed record SupplierTableCell(
    string Text,
    string Detail = "",
    SupplierCellTone Tone = SupplierCellTone.Plain,
    SupplierCellTone DetailTone = SupplierCellTone.Muted,
    StatusTone? Pill = null)
{
    /// <summary>A cell with nothing in it, so a ragged row still reaches every column.</summary>
    public static SupplierTableCell Empty { get; } = new(string.Empty);

    /// <summary>Whether the cell has the second line that lets the row grow.</summary>
    public bool HasDetail => Detail.Length > 0;
}

/// <summary>
/// One supplier-table row: a cell per column, and — when the order is recorded against a supplier —
/// the register it opens. A row without an <see cref="Open" /> is not a door at all.
/// <see cref="At" /> is the moment the row stands for, when it has one.
/// </summary>
public sealed record SupplierTableRow(
    IReadOnlyList<SupplierTableCell> Cells,
    PurchasesIntent? Open = null,
    DateTimeOffset? At = null);

/// <summary>
/// One supplier table: its columns, its rows, the text shown when it has no rows, and its footnote.
/// </summary>
public sealed record SupplierTable(
    IReadOnlyList<SupplierTableColumn> Columns,
    IReadOnlyList<SupplierTableRow> Rows,
    string EmptyText,
    string Footnote)
{
    /// <summary>The rows, for the code that counts or empties a table that has none.</summary>
    public IReadOnlyList<SupplierTableRow> Items => Rows ?? Array.Empty<SupplierTableRow>();
}
