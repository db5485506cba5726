using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Inventory;

/// <summary>Views the stock list: stock-on-hand by place against this branch's targets.</summary>
/// <remarks>
/// Not origin-aware — requesting the listing never opens, sells, or receives, and the code has no route to do any of those.
/// <c>BlockedWhileLocked</c> holds a <b>locked branch</b> to its loaded stock and target mirror: the guard's in-transaction branch-lock recheck
/// refuses the request before the source is consulted, and the refusal is journalled with the product-view action. Stock is not order input, so the
/// block is branch-wide rather than register-held.
/// </remarks>
public sealed class ViewStockListOperation : GuardedOperation<StockListRequest, StockListPage>
{
    private readonly IStockListSource source;
    private readonly Func<DateOnly> businessDay;
    private readonly bool levelsInBuild, expiryInBuild;
    private readonly Guid branchUid;
    private readonly ISearchCatalogueHost? catalogue;

    /// <summary>
    /// Branch and register go to the guard; the last base argument is null here.
    /// </summary>
    public ViewStockListOperation(IStockListSource source, Func<DateOnly> businessDay, bool levelsInBuild, bool expiryInBuild,
        IAuditWriter audit, Guid branchUid, Guid? registerUid, ISearchCatalogueHost? catalogue = null)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(businessDay);
        this.source = source;
        this.businessDay = businessDay;
        this.levelsInBuild = levelsInBuild;
        this.expiryInBuild = expiryInBuild;
        this.branchUid = branchUid;
        this.catalogue = catalogue;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    /// <summary>
    /// The guard calls this only after the permission and branch-lock checks pass, so a refused
    /// request never reaches the source.
    /// </summary>
    protected override Task<StockListPage> ExecuteAsync(UserActor actor, StockListRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // The business day is read once per request, so every near-expiry verdict in one page uses
        // the same date; a missing catalogue passes null.
        return Task.FromResult(StockListReader.Read(source, actor, request, businessDay(), levelsInBuild, expiryInBuild, branchUid,
            catalogue?.Current));
    }
}
