namespace TalroVia.Core.Interchange;

/// <summary>One cell: its text, an optional number, and its style. A cell with a number is written as the number.</summary>
public readonly record struct XlsxCell(string? Text = null, decimal? Value = null, XlsxCellStyle Style = XlsxCellStyle.Plain);

/// <summary>One worksheet: its column widths, its rows, and how many decimal places its money cells carry.</summary>
public sealed record XlsxSheet(
    string Name,
    IReadOnlyList<decimal> ColumnWidths,
    IReadOnlyList<IReadOnlyList<XlsxCell>> Rows,
    int MoneyDecimals);
