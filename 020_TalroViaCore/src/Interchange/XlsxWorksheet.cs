namespace TalroVia.Core.Interchange;

/// <summary>One sheet of a written workbook.</summary>
/// <param name="Name">The tab's name, already valid (<see cref="Xlsx.SheetName"/>).</param>
/// <param name="ColumnWidths">Column widths in characters, left to right; zero or less keeps the default width.</param>
/// <param name="Rows">The rows, top to bottom; row 0 is the header.</param>
/// <param name="Frozen"><c>true</c> keeps the workbook's <see cref="XlsxWorkbook.FrozenRows"/> in view while scrolling.</param>
/// <param name="ProtectValidations"><c>true</c> protects the sheet so its dropdowns cannot be edited away; its cells stay editable.</param>
/// <param name="Validations">The sheet's dropdowns, or <c>null</c> for none.</param>
/// <param name="Hidden"><c>true</c> hides the tab, as for the lists a dropdown reads from.</param>
public sealed record XlsxWorksheet(
    string Name,
    IReadOnlyList<decimal> ColumnWidths,
    IReadOnlyList<IReadOnlyList<XlsxCell>> Rows,
    bool Frozen = false,
    bool ProtectValidations = false,
    IReadOnlyList<XlsxValidation>? Validations = null,
    bool Hidden = false);
