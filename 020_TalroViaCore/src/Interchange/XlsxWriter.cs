namespace TalroVia.Core.Interchange;

/// <summary>One cell: its text, an optional number, and its style.</summary>
public readonly record struct XlsxCell(string Text, decimal? Number, XlsxCellStyle Style = XlsxCellStyle.Plain);

/// <summary>One worksheet: its column widths, its rows, and how many decimal places its money cells carry.</summary>
public sealed record XlsxSheet(
    string Name,
    IReadOnlyList<decimal> ColumnWidths,
    IReadOnlyList<IReadOnlyList<XlsxCell>> Rows,
    int MoneyDecimals);
