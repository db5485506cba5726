using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Where one combined row came from: the source workbook's sheet name and the 1-based line of
/// that sheet, counting row 1 as line 1 just as the import's own line numbers do.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed record RowOrigin(string SheetName, int SheetLine);

/// <summary>
/// One combined logical sheet: the rows and, row for row, where each one came from. The first
/// source sheet's header row stands for every one that matched it, and
/// <see cref="Incompatible"/> names the rest that did not.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed record CombinedSheets(
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<RowOrigin> Origins,
    IReadOnlyList<string> Incompatible);
