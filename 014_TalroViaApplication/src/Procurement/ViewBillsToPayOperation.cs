using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// What the branch owes its suppliers, one bill per row. Not a
/// &lt;see cref="Reporting.SaleReport"/>: there is no type-dependent pair to leave out, and the report reads the
/// bill table because that is where the figures live, not because of the exception.
/// </summary>
[EditionFeature(Core.Editions.Feature.Purchasing)]
public sealed class ViewBillsToPayOperation : GuardedOperation<BillsToPayQuery, BillsToPay>
{
    private readonly IPurchaseBillReads reads;

    public ViewBillsToPayOperation(IPurchaseBillReads reads, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reads);
        this.reads = reads;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    protected override Task<BillsToPay> ExecuteAsync(UserActor actor, BillsToPayQuery request, CancellationToken cancellationToken)
    {
        // A null query fails here before the store is asked. The actor plays no part in what is
        // returned.
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(reads.Due(request));
    }
}
