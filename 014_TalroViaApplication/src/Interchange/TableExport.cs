using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange;

/// <summary>
/// A rendered table, as a renderer receives it — already translated, already formatted, already
/// filtered and sorted. Nothing in this type knows about a class name, a column name, or the
/// language of the strings: it is a grid with a title.
///
/// The rows are already the ones the screen is showing. There is no second query behind the
/// export, so the file cannot disagree with the person about what filter was applied.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed record TableExport(
    string Title,
    string FilterSummary,
    IReadOnlyList<TableExportColumn> Columns,
    IReadOnlyList<IReadOnlyList<TableExportCell>> Rows,
    int MoneyDecimals,

    // 1-based page, page count.
    Func<int, int, string>? PageFooter = null);

/// <summary>
/// A column as a renderer needs it. Header is already the display string: the same one the
/// column chooser and the grid show.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed record TableExportColumn(string Header, TableCellKind Kind, int WidthPixels = 0);

/// <summary>
/// A formatted cell. Display is the formatter's output — currency-formatted, localised,
/// shaped like the screen is showing it. Number carries the raw decimal value, if the cell
/// has one.
/// </summary>
[EditionFeature(Feature.Interchange)]
public readonly record struct TableExportCell(string Display, decimal? Number = null)
{
    /// <summary>
    /// A Text cell has a null Number, so a writer can tell it apart from a numeric cell whose
    /// display happens to look like a number.
    /// </summary>
    public static TableExportCell Text(string display) => new(display);
    /// <summary>
    /// Display and number are passed separately and are not checked against each other. A writer
    /// may emit the raw value while the screen shows the formatted string.
    /// </summary>
    public static TableExportCell Numeric(string display, decimal number) => new(display, number);
}

/// <summary>
/// What a writer hands back: the bytes, and how many characters could not be encoded.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed record TableExportRendering(byte[] Bytes, int UnrepresentableCharacters);
