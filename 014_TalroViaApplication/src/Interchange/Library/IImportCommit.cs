using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>Writes an import record and the library links of the products it brought in.</summary>
[EditionFeature(Feature.JsonImportExport)]
public interface IImportCommit
{
    /// <summary>
    /// The returned stamp is the one every library mark written in this run carries, so later calls
    /// should reuse it.
    /// </summary>
    Task<BeganImportRecord> BeginAsync(BeginImportRecord request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Products are appended against the uid returned by BeginAsync, so BeginAsync must come first.
    /// </summary>
    Task AppendProductsAsync(Guid recordUid, IReadOnlyList<Guid> productUids, CancellationToken cancellationToken = default);

    /// <summary>
    /// Completion comes after the appends so the record's counts can take in every product added.
    /// </summary>
    Task<CompletedImportRecord> CompleteAsync(CompleteImportRecord request, CancellationToken cancellationToken = default);

    /// <summary>
    /// announce defaults to true. Pass false to write links without announcing them.
    /// </summary>
    Task LinkAsync(IReadOnlyList<LibraryLink> links, bool announce = true, CancellationToken cancellationToken = default);
}
