using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>One supplier payment. Permission-guarded; refusals recorded. The row carries the whole story – the supplier it went to, how it was given and the document behind it – so
/// the detail sheet needs this one answer and no second read.</summary>
[EditionFeature(Feature.ProcurementCore)]
public sealed class ViewSupplierPaymentOperation : GuardedOperation<Guid, SupplierPaymentRow>
{
    private readonly ISupplierPaymentRegister register;

    public ViewSupplierPaymentOperation(ISupplierPaymentRegister register, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(register);
        ArgumentNullException.ThrowIfNull(audit);
        this.register = register;
    }

    /// <summary>
    /// Viewing a single payment needs the same permission as viewing the list, and refusals are
    /// recorded against the same entity type.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    protected override Task<SupplierPaymentRow> ExecuteAsync(UserActor actor, Guid paymentUid, CancellationToken cancellationToken)
    {
        // Only the actor is checked; the payment id is a value type and cannot be null.
        ArgumentNullException.ThrowIfNull(actor);

        // Whatever Find returns for an unknown id is handed back unchanged; nothing here maps a
        // miss to an error.
        return Task.FromResult(register.Find(paymentUid));
    }
}
