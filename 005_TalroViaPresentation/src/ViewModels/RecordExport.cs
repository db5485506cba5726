namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What the manager sees as one column header, and whether the cells beneath it are money.
/// A number that happens to look like a date — <c>145.00</c> — must never be taken for one, so
/// the column says what it is rather than inviting the writer to guess from the text.
/// </summary>
public sealed record RecordExportColumn(string Header, bool IsMoney = false);

/// <summary>
/// What the manager sees in one cell, and the underlying value where it is a number. Keeping the
/// number apart from its display is what lets a spreadsheet sum the column: a figure archived as
/// text reads the same but arrives as a string the spreadsheet cannot add.
/// </summary>
public sealed record RecordExportCell(string Display, decimal? Number = null);

/// <summary>
/// One record's export: what it is, the filters it was seen under, the columns, and the rows.
/// </summary>
public sealed record RecordExportData(
    string Title,
    string Filters,
    IReadOnlyList<RecordExportColumn> Columns,
    IReadOnlyList<IReadOnlyList<RecordExportCell>> Rows);

/// <summary>What an export wrote, for the manager's confirmation.</summary>
/// <param name="Kind">The encoding the manager chose.</param>
/// <param name="Rows">How many rows were written.</param>
/// <param name="UnrepresentableCharacters">
/// How many characters the encoding could not carry — zero for an encoding that carries them all.
/// </param>
public readonly record struct RecordExportOutcome(
    RecordExportKind Kind, int Rows = 0, int UnrepresentableCharacters = 0);
