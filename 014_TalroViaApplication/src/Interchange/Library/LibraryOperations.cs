/*
 * Exposes the catalog library through guarded operations. Four are read-only: a paged search, the
 * full unpaged match set, the list of import sources, and the stored cells of chosen items. The
 * fifth deletes items. Each operation passes the audit writer, branch id and register-id delegate
 * to its GuardedOperation base, and overrides the permission, origination class and lock flag that
 * the base reads. Deletion first asks the branch-role delegate, then deletes and refreshes the
 * search. The cell read removes duplicate ids, optionally expands family items into their options,
 * and fetches all rows in one store call before assembling the answer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>Search the catalog (narrowed to the shop when the query says so) — and nothing
/// else: fetching raw worksheet cells is a separate operation, mirroring the products picker.
/// Read-only.</summary>
[EditionFeature(Feature.LibraryEngine)]
public sealed class SearchLibraryOperation : GuardedOperation<LibrarySearchRequest, LibrarySearchResult>
{
    private readonly LibrarySearch library;

    public SearchLibraryOperation(LibrarySearch library, IAuditWriter audit, Guid branchUid,
        Func<Guid?> registerUid) : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(library);
        this.library = library;
    }

    /// <summary>
    /// Every read operation here requires ProductCreate, while deletion requires ProductImport.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override Task<LibrarySearchResult> ExecuteAsync(UserActor actor, LibrarySearchRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The actor and token are discarded because the search runs synchronously and is returned
        // as a completed task, so cancelling has no effect once the call starts.
        _ = actor;
        _ = cancellationToken;
        return Task.FromResult(library.Search(request));
    }
}

/// <summary>Every catalog item a query matches, unpaged — for the "Select all" that reads the
/// whole answer instead of a page. Read-only.</summary>
[EditionFeature(Feature.LibraryEngine)]
public sealed class SelectLibraryMatchesOperation : GuardedOperation<LibrarySearchRequest, System.Collections.Generic.IReadOnlyList<LibraryItem>>
{
    private readonly LibrarySearch library;

    public SelectLibraryMatchesOperation(LibrarySearch library, IAuditWriter audit, Guid branchUid,
        Func<Guid?> registerUid) : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(library);
        this.library = library;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override Task<System.Collections.Generic.IReadOnlyList<LibraryItem>> ExecuteAsync(UserActor actor,
        LibrarySearchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        _ = actor;
        _ = cancellationToken;
        // AllMatching returns every match with no paging, so the size of the result grows with how
        // broad the query is.
        return Task.FromResult<System.Collections.Generic.IReadOnlyList<LibraryItem>>(library.AllMatching(request));
    }
}

/// <summary>Delete catalog items from the shared library — main-computer-only, see
/// <see cref="ILibraryDeletion"/>. On a client shop it refuses with nothing deleted; the
/// client's role arrives as a delegate.</summary>
[EditionFeature(Feature.LibraryEngine)]
public sealed class DeleteLibraryItemsOperation : GuardedOperation<DeleteLibraryItemsRequest, DeleteLibraryItemsOutcome>
{
    private readonly ILibraryDeletion deletion;
    private readonly LibrarySearch library;
    private readonly BranchRoleSource role;

    public DeleteLibraryItemsOperation(ILibraryDeletion deletion, LibrarySearch library, IAuditWriter audit,
        Guid branchUid, Func<Guid?> registerUid, BranchRoleSource role) : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(deletion);
        ArgumentNullException.ThrowIfNull(library);
        this.deletion = deletion;
        this.library = library;
        // The role delegate is not null-checked, so a null role is allowed. In that case
        // ExecuteAsync skips the client check and deletes as though on the main computer.
        this.role = role;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductImport;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.CatalogueLibrary;

    protected override async Task<DeleteLibraryItemsOutcome> ExecuteAsync(UserActor actor,
        DeleteLibraryItemsRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The role is resolved before anything is deleted. A Client branch gets the
        // NotMainComputer verdict with every count zero and the flag false, and the search is not
        // refreshed.
        if (role is not null && await role(cancellationToken).ConfigureAwait(false) == BranchRole.Client)
        {
            return new DeleteLibraryItemsOutcome(DeleteLibraryVerdict.NotMainComputer, 0, 0, 0, 0, false);
        }

        // Uninterruptible, like the import apply: a consistent outcome, never a torn answer.
        // The search is refreshed afterwards so the pickers no longer show the deleted items.
        var outcome = await deletion.DeleteItemsAsync(actor.UserUid, request, CancellationToken.None)
            .ConfigureAwait(false);
        // Refresh runs only after the deletion finishes. If DeleteItemsAsync throws, the refresh
        // is skipped and the search keeps its previous contents.
        library.Refresh();
        return outcome;
    }
}

/// <summary>Import files already in the library — the sheets the shop imports from are its
/// record, so no operator re-picks a path. Read-only.</summary>
[EditionFeature(Feature.LibraryEngine)]
public sealed class ListLibrarySourcesOperation : GuardedOperation<bool, System.Collections.Generic.IReadOnlyList<LibrarySource>>
{
    private readonly ILibraryStore store;

    public ListLibrarySourcesOperation(ILibraryStore store, IAuditWriter audit, Guid branchUid,
        Func<Guid?> registerUid) : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override Task<System.Collections.Generic.IReadOnlyList<LibrarySource>> ExecuteAsync(UserActor actor,
        bool request, CancellationToken cancellationToken)
    {
        _ = actor;
        // The boolean request has no effect: any value returns the same list from store.Sources().
        _ = request;
        _ = cancellationToken;
        return Task.FromResult<System.Collections.Generic.IReadOnlyList<LibrarySource>>(store.Sources());
    }
}

/// <summary>Messy, resolved and attribute-table cells for the requested items — the worksheet
/// the contents panel edits, and the attribute table matching shows. Read-only.</summary>
[EditionFeature(Feature.LibraryEngine)]
public sealed class ReadLibraryItemOperation : GuardedOperation<ReadLibraryItemRequest, System.Collections.Generic.IReadOnlyDictionary<Guid, LibraryItemCells>>
{
    private readonly LibrarySearch library;
    private readonly ILibraryStore store;

    public ReadLibraryItemOperation(LibrarySearch library, ILibraryStore store, IAuditWriter audit, Guid branchUid,
        Func<Guid?> registerUid) : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(store);
        this.library = library;
        this.store = store;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override Task<System.Collections.Generic.IReadOnlyDictionary<Guid, LibraryItemCells>> ExecuteAsync(
        UserActor actor, ReadLibraryItemRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        _ = actor;
        _ = cancellationToken;

        var itemUids = new System.Collections.Generic.List<Guid>();
        // Duplicate ids are removed so each item is read and keyed once, while first-seen order is
        // kept. For example, [A, A, B] becomes [A, B].
        itemUids.AddRange(System.Linq.Enumerable.Distinct(request.ItemUids));
        var distinct = itemUids;
        var results = new System.Collections.Generic.Dictionary<Guid, LibraryItemCells>(distinct.Count);
        // An empty id list returns an empty dictionary without touching the library or the store.
        if (distinct.Count == 0)
        {
            return Task.FromResult<System.Collections.Generic.IReadOnlyDictionary<Guid, LibraryItemCells>>(results);
        }

        // The list starts with the requested ids, and option ids are appended to it so that one
        // store.Rows call covers items and options together.
        var itemsAndOptions = new System.Collections.Generic.List<Guid>(distinct);
        var optionsByItem = new System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.IReadOnlyList<LibraryItem>>();
        if (request.WithOptions)
        {
            foreach (var itemUid in distinct)
            {
                // Find may return null for an unknown id. The pattern skips it, and so does any
                // item that is not a family, so neither gets an optionsByItem entry.
                var item = library.Find(itemUid);
                if (item is { IsFamily: true })
                {
                    var options = library.OptionsOf(itemUid);
                    optionsByItem[itemUid] = options;
                    itemsAndOptions.AddRange(System.Linq.Enumerable.Select(options, option => option.Uid));
                }
            }
        }

        // This is the only store read. Any id missing from the returned map is given null rows
        // below, never an exception.
        var cells = store.Rows(itemsAndOptions);

        foreach (var itemUid in distinct)
        {
            LibraryItemRows itemRows;
            System.Collections.Generic.IReadOnlyList<LibraryOptionCells> optionCells;
            // An item gets an empty option array when WithOptions was false, when it is not a
            // family, or when Find did not know it.
            if (!optionsByItem.TryGetValue(itemUid, out var readOptions))
            {
                optionCells = Array.Empty<LibraryOptionCells>();
            }
            else
            {
                var listOptions = new System.Collections.Generic.List<LibraryOptionCells>();
                // Each option carries its own rows (null when the store has none) and whether the
                // library reports it as in the shop.
                listOptions.AddRange(System.Linq.Enumerable.Select(readOptions,
                    option => new LibraryOptionCells(
                        option,
                        cells.TryGetValue(option.Uid, out var optionRows) ? optionRows : null,
                        library.IsInShop(option))));
                optionCells = listOptions;
            }

            // Every distinct requested id gets an entry even when the store holds no rows for it.
            // For example, a request for [A, B] where B is unknown yields two entries, with B
            // holding null rows and no options.
            results[itemUid] = new LibraryItemCells(
                itemUid,
                cells.TryGetValue(itemUid, out itemRows) ? itemRows : null,
                optionCells);
        }

        return Task.FromResult<System.Collections.Generic.IReadOnlyDictionary<Guid, LibraryItemCells>>(results);
    }
}
