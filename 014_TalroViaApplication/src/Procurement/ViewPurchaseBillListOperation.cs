using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The purchase ledger: every bill the branch has recorded,
/// one row each, as the filter narrows it. It is not a &lt;see cref="Reporting.SaleReport"/>.
/// </summary>
[EditionFeature(Core.Editions.Feature.Purchasing)]
public sealed class ViewPurchaseBillListOperation : GuardedOperation<PurchaseBillQuery, PurchaseBillListPage>
{
    private readonly IPurchaseBillReads reads;

    public ViewPurchaseBillListOperation(IPurchaseBillReads reads, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reads);
        this.reads = reads;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    protected override Task<PurchaseBillListPage> ExecuteAsync(UserActor actor, PurchaseBillQuery request, CancellationToken cancellationToken)
    {
        // The actor is not used, so only the request is checked. A null request fails here before
        // it reaches the store.
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(reads.List(request));
    }
}
