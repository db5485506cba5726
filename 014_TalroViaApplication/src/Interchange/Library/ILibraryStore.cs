using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// The query port the catalogue importer reads product libraries through.
/// </summary>
[EditionFeature(Feature.BusinessFunctions)]
public interface ILibraryStore
{
    /// <summary>
    /// A counter that moves whenever the libraries change, so a host may drop
    /// memoised reads.
    /// </summary>
    long Revision { get; }

    /// <summary>Every library found here.</summary>
    IReadOnlyList<LibrarySource> Sources();

    /// <summary>Every library item found here.</summary>
    IReadOnlyList<LibraryItem> Items();

    /// <summary>
    /// The rows of each addressed library item, keyed by its uid.
    /// </summary>
    IReadOnlyDictionary<Guid, LibraryItemRows> Rows(
        IReadOnlyList<Guid> itemUids);

    /// <summary>
    /// One library's price changes.
    /// </summary>
    IReadOnlyList<LibraryPriceChange> PriceChanges(Guid sourceUid);

    /// <summary>
    /// The uids of the library items that carry <paramref name="code"/> as a
    /// pack barcode; none unless an implementation answers it.
    /// </summary>
    IReadOnlyList<Guid> PackBarcodeCandidates(string code) => [];
}
