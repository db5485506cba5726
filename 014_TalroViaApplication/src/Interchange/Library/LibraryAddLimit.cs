using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// A shared ceiling on one add-from-library request, so the picker and the writer check against the
/// same number.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public static class LibraryAddLimit
{
    /// <summary>The most library products a shop can add at once.</summary>
    public const int MaximumProducts = 1000;
}
