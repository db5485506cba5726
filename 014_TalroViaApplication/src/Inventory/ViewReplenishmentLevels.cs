using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>Which product's reorder figures to read, and where.</summary>
/// <param name="LocationUid">Required. Where the levels are read.</param>
/// <param name="ProductUid">The product. Empty means "none chosen" — the operation still reports whether the location has any levels, and only the figures are skipped.</param>
[EditionFeature(Feature.Inventory)]
public readonly record struct ReplenishmentQuery(Guid LocationUid, Guid ProductUid);

/// <summary>Reads one product's reorder figures at one location.</summary>
/// <remarks>
///   <para>The snapshot also tells whether any product has levels at the location. Its figures are <see langword="null"/> when no product was chosen, when the product is unknown, or when it has none there.</para>
///   <para>The figures are read on the product's base unit, so the product is looked up once before its levels are read.</para>
/// </remarks>
[EditionFeature(Feature.Inventory)]
public sealed class ViewReplenishmentLevelsOperation : GuardedOperation<ReplenishmentQuery, ReplenishmentSnapshot>
{
    private readonly IStockedProductQuery products;
    private readonly IReplenishmentStore levels;

    internal ViewReplenishmentLevelsOperation(
        IStockedProductQuery products,
        IReplenishmentStore levels,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.products = products;
        this.levels = levels;
    }

    /// <summary>Reading, not changing — <see cref="Permissions.InventoryView"/>.</summary>
    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    /// <summary>A read; nothing about the request is claimed.</summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>A locked desktop reads nothing.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>A refused read names the product it was about.</summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    /// <summary>Reports whether the location has any levels, and this product's figures when it is chosen and known.</summary>
    protected override Task<ReplenishmentSnapshot> ExecuteAsync(UserActor actor, ReplenishmentQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Counted for every request, even when no product is chosen, so the screen can tell an
        // empty location from a product that simply has no levels here.
        var anySet = levels.ProductsWithLevelsAt(request.LocationUid).Count > 0;

        // An empty uid never reaches the catalog; an unknown product gives the same null figures
        // as one with no levels, so a caller cannot tell the two apart from the snapshot.
        return Task.FromResult(request.ProductUid == Guid.Empty
            ? new ReplenishmentSnapshot(anySet, null)
            : products.Find(request.ProductUid) is { } tracked
                ? new ReplenishmentSnapshot(anySet, levels.Find(request.ProductUid, request.LocationUid, tracked.BaseUnit))
                : new ReplenishmentSnapshot(anySet, null));
    }
}

/// <summary>Which products' figures one screen wants, and where.</summary>
/// <param name="LocationUid">Required. Whose figures these are.</param>
/// <param name="ProductUids">The products a screen has rows for. Empty reads nothing.</param>
[EditionFeature(Feature.Inventory)]
public readonly record struct ReplenishmentManyQuery(Guid LocationUid, IReadOnlyList<Guid> ProductUids);

/// <summary>Reads several products' reorder figures at one location, in batches rather than one read per row.</summary>
/// <remarks>
///   <para>The products' base units are read first in one batch; a product the catalog does not know is left out of the result.</para>
///   <para>
///     <b>Chunked at five hundred</b>: the level reads are made <see cref="ReadChunk"/> products at a time, so a long list is still read in a bounded number of calls.
///   </para>
/// </remarks>
[EditionFeature(Feature.Inventory)]
public sealed class ViewReplenishmentLevelsOfManyOperation : GuardedOperation<ReplenishmentManyQuery, IReadOnlyDictionary<Guid, ReplenishmentLevels>>
{
    /// <summary>One reader call's worth of products.</summary>
    private const int ReadChunk = 500;

    private readonly IStockedProductQuery products;
    private readonly IReplenishmentStore levels;

    internal ViewReplenishmentLevelsOfManyOperation(
        IStockedProductQuery products,
        IReplenishmentStore levels,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.products = products;
        this.levels = levels;
    }

    /// <summary>Reading, not changing — <see cref="Permissions.InventoryView"/>, the same right one product's read needs.</summary>
    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    /// <summary>A read; nothing about the request is claimed.</summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>A locked desktop reads nothing.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>A refused read names the figures it could not show, the same as the one-product read.</summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    /// <summary>One batched catalog read for the base units, then one batched level read per <see cref="ReadChunk"/>; an empty list costs nothing. The result holds only the entries the store returns.</summary>
    protected override Task<IReadOnlyDictionary<Guid, ReplenishmentLevels>> ExecuteAsync(UserActor actor, ReplenishmentManyQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // A default request struct carries a null list, which is refused here rather than being
        // read as "no products".
        ArgumentNullException.ThrowIfNull(request.ProductUids);

        var result = new Dictionary<Guid, ReplenishmentLevels>();
        // An empty list returns before any catalog or store call is made.
        if (request.ProductUids.Count == 0)
        {
            return Task.FromResult<IReadOnlyDictionary<Guid, ReplenishmentLevels>>(result);
        }

        // One catalog read for the whole list; uids it does not return are dropped in the next
        // step and never reach the level store.
        var stocked = products.FindMany(request.ProductUids);
        // Keeps the caller's order and any repeated uids; a uid asked for twice is sent to the
        // store twice, and the dictionary keeps only one entry for it.
        var workable = request.ProductUids
            .Where(stocked.ContainsKey)
            .Select(uid => new ProductBaseUnit(uid, stocked[uid].BaseUnit))
            .ToList();

        // With 1,200 known products the chunks are 0–499, 500–999 and 1000–1199, so there are
        // three store calls and the last one is short.
        for (var start = 0; start < workable.Count; start += ReadChunk)
        {
            // Math.Min stops the final range at the end of the list, since GetRange throws when
            // the count runs past it.
            var chunk = workable.GetRange(start, Math.Min(ReadChunk, workable.Count - start));

            foreach (var (product, levelsHere) in levels.FindMany(chunk, request.LocationUid))
            {
                // Products the store returns nothing for get no key, so a missing key means no
                // levels rather than zero figures.
                result[product] = levelsHere;
            }
        }

        return Task.FromResult<IReadOnlyDictionary<Guid, ReplenishmentLevels>>(result);
    }
}
