using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// The reason behind the action chosen for one product in a move to the library; like the action,
/// it has no zero value.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum MoveToLibraryWhy
{
    /// <summary>
    /// No past movement, list or promotion used the product.
    /// </summary>
    NothingUsedIt = 1,
    /// <summary>
    /// The product has past movements, so it cannot simply be moved.
    /// </summary>
    HasHistory = 2,

    /// <summary>The product is someone's whole product, and that someone is still here to use it.</summary>
    MainProduct = 3,

    /// <summary>A version of another product, whose parent is still here to use it.</summary>
    Option = 4,

    /// <summary>
    /// The product was already archived before this request.
    /// </summary>
    AlreadyArchived = 5,
    /// <summary>
    /// No product was found for the id given.
    /// </summary>
    NotFound = 6
}
