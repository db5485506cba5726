/*
 * Saves a bulk edit and undoes one. Both calls take an acting user and an optional register, and
 * both answer with a SaveBulkEditOutcome.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>Saves and undoes bulk edits.</summary>
[EditionFeature(Feature.JsonImportExport)]
public interface IBulkEditWriter
{
    Task<SaveBulkEditOutcome> SaveAsync(Guid actorUid, Guid? registerUid, SaveBulkEditRequest request, CancellationToken cancellationToken = default);

    Task<SaveBulkEditOutcome> UndoAsync(Guid actorUid, Guid? registerUid, UndoBulkEditRequest request, CancellationToken cancellationToken = default);
}
