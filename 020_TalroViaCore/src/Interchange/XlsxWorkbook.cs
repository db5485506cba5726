namespace TalroVia.Core.Interchange;

/// <summary>A written workbook: its sheets in tab order.</summary>
/// <param name="Sheets">The sheets, in tab order.</param>
/// <param name="FrozenRows">How many top rows a <see cref="XlsxWorksheet.Frozen"/> sheet keeps in view.</param>
public sealed record XlsxWorkbook(IReadOnlyList<XlsxWorksheet> Sheets, int FrozenRows);
