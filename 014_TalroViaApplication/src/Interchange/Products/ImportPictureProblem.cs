using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Why one row did not get its picture. Stored on the row with its wording, so an upgrade that
/// replaces the wording cannot rewrite a problem already recorded.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum ImportPictureProblem
{
    /// <summary>
    /// The row's picture was imported with no problem.
    /// </summary>
    None = 0,
    NotInFolder = 1,
    NotAFile = 2,
    TooLarge = 3,
    CannotBeRead = 4,
    Heic = 5,
    Link = 6,
    NotSaved = 7,
    ProductRemoved = 8,
    AnotherRowHasIt = 9,
    PathNotClear = 10,
    OnAnotherComputer = 11,
    TooManyPixels = 12
}
