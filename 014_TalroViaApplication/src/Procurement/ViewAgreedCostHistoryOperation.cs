/*
 * Returns the agreed-cost entries for one product and supplier by passing the query's two
 * identifiers to an injected read source, with permission, lock and audit settings given as
 * overrides to the guarded base operation.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>Receiving-side read of a (product, supplier) agreed-cost history. Gated by
/// <see cref="Permissions.ProductViewCost"/> and by the monetary-readability capability declared
/// through this operation's <see cref="EditionFeatureAttribute"/>.</summary>
[EditionFeature(Feature.CanViewMonetaryReports)]
public sealed class ViewAgreedCostHistoryOperation : GuardedOperation<AgreedCostHistoryQuery, IReadOnlyList<AgreedCostEntry>>
{
    private readonly IProductSupplierReads reads;

    internal ViewAgreedCostHistoryOperation(IProductSupplierReads reads, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        // A null read source fails here at construction instead of on the first request.
        ArgumentNullException.ThrowIfNull(reads);
        this.reads = reads;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductViewCost;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<IReadOnlyList<AgreedCostEntry>> ExecuteAsync(
        UserActor actor, AgreedCostHistoryQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The read is synchronous, so its result is wrapped in an already-completed task, and the
        // cancellation token is not consulted.
        return Task.FromResult(this.reads.CostHistory(request.ProductUid, request.SupplierUid));
    }
}
