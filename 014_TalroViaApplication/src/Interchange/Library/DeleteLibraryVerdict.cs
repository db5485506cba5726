using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// How a Delete Library Items run ended.
/// </summary>
[EditionFeature(Feature.JsonImportExport)]
public enum DeleteLibraryVerdict
{
    /// <summary>
    /// Deleted is 0 and so the default. A run that ends without setting a verdict reads as Deleted.
    /// </summary>
    Deleted,

    /// <summary>No item actually removed.</summary>
    NothingDeleted,
    /// <summary>
    /// No count or cancellation member exists, so these three cover every ending.
    /// </summary>
    NotMainComputer,
}
