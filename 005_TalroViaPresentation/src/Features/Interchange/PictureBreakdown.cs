using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// How the pictures that were not added break down by what kept them out: not in the folder, unreadable, too
/// large, and the rest together, each with its count, the kinds with none left out.
/// </summary>
[EditionFeature(Feature.ProductPicturesImport)]
public static class PictureBreakdown
{
    public static string Of(IReadOnlyList<ImportPictureProblemRow> problems, ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(problems);
        var parts = problems
            .Where(row => row.Problem != ImportPictureProblem.None)
            .GroupBy(row => row.Problem switch
            {
                ImportPictureProblem.NotInFolder => ProductPicturesImportStringKeys.BreakdownNotInFolder,
                ImportPictureProblem.CannotBeRead => ProductPicturesImportStringKeys.BreakdownCannotBeRead,
                ImportPictureProblem.TooLarge => ProductPicturesImportStringKeys.BreakdownTooLarge,
                _ => ProductPicturesImportStringKeys.BreakdownOther,
            })
            .Select(group => localiser.Text(group.Key, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = formatter.Count(group.Count()),
            }));
        return string.Join(", ", parts);
    }
}
