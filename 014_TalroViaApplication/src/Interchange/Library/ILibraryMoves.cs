using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// The library's own move port.
/// </summary>
[EditionFeature(Feature.JsonImportExport)]
public interface ILibraryMoves
{
    /// <summary>
    /// Records the moved products in <paramref name="facts"/> and reports how many were recorded.
    /// </summary>
    Task<int> RecordMovedAsync(Guid actorUid, IReadOnlyList<MovedProductFacts> facts, int archivedOnly, CancellationToken cancellationToken = default);
}
