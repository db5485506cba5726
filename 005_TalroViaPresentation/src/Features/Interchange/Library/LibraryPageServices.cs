using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Features.Interchange.Library;

/// <summary>
/// Everything the Library tab leans on, handed over in one go.
/// </summary>
/// <remarks>
/// Each delegate answers <em>one</em> question, hiding the application service or use case
/// behind it, and the import / product / bulk-edit callbacks <em>go</em> back to the
/// shell that owns those other features, because the Library does not build or run them
/// itself. Injecting the delegates, rather than the interfaces, keeps every one of
/// those seams out of this feature folder: call sites pass
/// <c>_services.Search(...)</c>.
///
/// Grouping them here spares the page and its rows from taking twenty-two constructor
/// parameters.
/// </remarks>
[EditionFeature(Feature.InterchangeLibrary)]
public sealed record LibraryPageServices(
    ILocaliser Localiser,
    IValueFormatter Formatter,
    Currency Currency,
    INotifier Notifier,
    Func<bool> IsMainComputer,
    Func<bool> CanCreateProducts,
    Func<bool> CanSeePriceChanges,
    Func<bool> CanOpenImport,
    Func<bool> CanDeleteItems,
    Func<bool> CanEditInBulk,
    Func<CancellationToken, Task<LibraryCall<IReadOnlyList<LibrarySource>>>> Sources,
    Func<LibrarySearchRequest, CancellationToken, Task<LibraryCall<LibraryPage>>> Search,
    Func<LibrarySearchRequest, CancellationToken, Task<LibraryCall<IReadOnlyList<LibraryItem>>>> SelectMatches,
    Func<IReadOnlyList<Guid>, CancellationToken, Task<IReadOnlyDictionary<Guid, LibraryItemFacts>>> ReadFacts,
    Func<Guid?, CancellationToken, Task<IReadOnlyList<LibraryPriceChange>>> PriceChanges,
    Func<AddAllFromLibraryRequest, CancellationToken, Task<LibraryCall<AddFromLibraryOutcome>>> AddAll,
    Func<DeleteLibraryItemsRequest, CancellationToken, Task<LibraryCall<DeleteLibraryItemsOutcome>>> DeleteItems,
    Func<CancellationToken, Task<int>> ShopProductCount,
    Action RefreshLibrary,
    Action OpenImport,
    Action<Guid> ShowProductsOfRecord,
    Func<Guid, bool> OpenBulkEdit)
{
    /// <summary>
    /// The page's sound cues.
    /// </summary>
    public ScanSoundCoordinator Sound { get; init; }
}
