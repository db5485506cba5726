using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// The receipt for a file's problems: the source row as staff wrote it, plus a column saying what was wrong and —
/// on a defaults re-plan — a column saying what the problem became.
/// </summary>
/// <param name="Header">Column names, the file's own first.</param>
/// <param name="Rows">One entry per left-out or substituted row, the data the file would have had.</param>
/// <param name="Lines">The spreadsheet row each entry is of.</param>
[EditionFeature(Feature.Import)]
public sealed record ProblemRowsTable(
    IReadOnlyList<string> Header,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<int> Lines);
