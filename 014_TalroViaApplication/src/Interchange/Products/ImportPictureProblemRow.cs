using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// One picture that could not be added, shown on the same form as the product problems.
/// </summary>
/// <param name="Line">Spreadsheet row, one-based, including the title row.</param>
/// <param name="ProductName">Name of the product on that row, for finding it.</param>
/// <param name="TypedPath">The path exactly as it was written, shown back to the person.</param>
/// <param name="Problem">Why it could not be added.</param>
[EditionFeature(Feature.BackOffice)]
public sealed record ImportPictureProblemRow(
    int Line,
    string ProductName,
    string TypedPath,
    ImportPictureProblem Problem);
