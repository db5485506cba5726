using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// The Library prices this shop carries that are behind what the Library says NOW — the idle and
/// report proposal — for the browsing window. It is for the more-levels choice: only a header
/// item left alone can have its prices corrected without spawning one per option, so the screen
/// asks BEFORE it writes.
/// </summary>
/// <remarks>
/// Only products HERE are considered; one never added through this is not carried and there is
/// nothing to keep in step. The reported shift is what the screen SHOWS — an operation only activates
/// against the authority's answer anyway.
/// </remarks>
[EditionFeature(Feature.Library)]
public sealed class LibraryPriceChangesOperation(
    ILibraryStore store,
    IAuditWriter audit,
    Guid branchUid,
    System.Func<Guid?> registerUid)
    : GuardedOperation<Guid, IReadOnlyList<LibraryPriceChange>>(audit, branchUid, registerUid)
{
    /// <summary>
    /// The store is the only source of the price list, so a missing one fails at construction
    /// rather than on the first browse.
    /// </summary>
    private readonly ILibraryStore store = store
        ?? throw new ArgumentNullException(nameof(store));

    /// <summary>
    /// Reading the Library's prices for the shop's goods is the right of whoever may edit them.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    /// <summary>
    /// Writes nothing at all.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// Refused during a locked period like the add operations, even though this one only reads.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// The request is the identifier passed straight to the store; no filtering or sorting happens
    /// here.
    /// </summary>
    protected override Task<IReadOnlyList<LibraryPriceChange>> ExecuteAsync(
        UserActor actor, Guid request, CancellationToken cancellationToken)
    {
        // The store answers synchronously, so the result is wrapped in a completed task rather
        // than awaited.
        return Task.FromResult(store.PriceChanges(request));
    }
}
