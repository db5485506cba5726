/*
 * Returns purchase line facts for a supplier, location and set of products, with agreed values
 * hidden from users who lack the product cost permission. The read happens first, and redaction
 * works on its result afterwards. Callers with the permission get the list exactly as read.
 */
using System.Collections.ObjectModel;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Procurement;

public sealed record PurchaseLineFactsQuery(
    Guid SupplierUid,
    Guid LocationUid,
    IReadOnlyList<Guid> ProductUids);

public sealed class ViewPurchaseLineFactsOperation
    : GuardedOperation<PurchaseLineFactsQuery, IReadOnlyList<PurchaseLineFacts>>
{
    private readonly IPurchaseOrderReads reads;
    
    public ViewPurchaseLineFactsOperation(
        IPurchaseOrderReads reads,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reads);
        this.reads = reads;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    protected override Task<IReadOnlyList<PurchaseLineFacts>> ExecuteAsync(
        UserActor actor,
        PurchaseLineFactsQuery request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var facts = reads.LineFacts(
            request.SupplierUid,
            request.LocationUid,
            request.ProductUids ?? Array.Empty<Guid>());
        
        // A new list is built only when some fact actually carries an agreed value. Otherwise the
        // read result is returned as is, even for a user without the permission.
        if (!actor.Permissions.Has(Permissions.ProductViewCost) &&
            facts.Any(fact => fact.Agreed is not null))
        {
            var redacted = new List<PurchaseLineFacts>();
            // Each fact is copied with Agreed cleared, keeping its other values.
            redacted.AddRange(facts.Select(fact => fact with { Agreed = null }));
            facts = new ReadOnlyCollection<PurchaseLineFacts>(redacted);
        }

        return Task.FromResult(facts);
    }
}
