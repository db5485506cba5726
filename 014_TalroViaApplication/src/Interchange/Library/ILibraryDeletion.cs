using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>Removes items that were added from the library.</summary>
[EditionFeature(Feature.JsonImportExport)]
public interface ILibraryDeletion
{
    /// <summary>
    /// The actor uid is passed separately from the request, so the request alone does not say who
    /// deleted.
    /// </summary>
    Task<DeleteLibraryItemsOutcome> DeleteItemsAsync(Guid actorUid, DeleteLibraryItemsRequest request, CancellationToken cancellationToken = default);
}
