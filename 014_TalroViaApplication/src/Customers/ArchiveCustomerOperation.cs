/*
 * Sets or clears a customer's archived status. The overrides declare the permission, the
 * origination class, blocking while locked, and the entity type for refusals. ExecuteAsync looks
 * up the customer and refuses an unknown id or an attempt to archive a walk-in. It short-circuits
 * when the status already matches, and otherwise saves a copy with the new status and audits the
 * old and new status names.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>Flips whether a customer takes postings — the one v1 signal behind picker filtering.</summary>
public sealed class ArchiveCustomerOperation : GuardedOperation<(Guid Uid, bool Archived), CustomerOutcome>
{
    private readonly ICustomerStore customers;

    internal ArchiveCustomerOperation(
        ICustomerStore customers,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null) : base(audit, branchUid, registerUid, branchRole)
    {
        this.customers = customers;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerArchive;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override async Task<CustomerOutcome> ExecuteAsync(
        UserActor actor, (Guid Uid, bool Archived) request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var existing = customers.Find(request.Uid);
        if (existing is null)
        {
            return new CustomerOutcome(CustomerVerdict.Unknown, request.Uid, null);
        }

        // Restoring a walk-in (Archived false) passes this check; only archiving one is refused.
        if (existing.IsWalkIn && request.Archived)
        {
            return new CustomerOutcome(CustomerVerdict.WalkInIsPermanent, request.Uid, null);
        }

        var archived = existing.IsArchived;
        // A repeated request ends here as NoChange, with no save and no audit entry.
        if (archived == request.Archived)
        {
            return new CustomerOutcome(CustomerVerdict.NoChange, request.Uid, null);
        }

        // Only Status is replaced and the other fields carry over, so an Active customer asked to
        // archive becomes Archived.
        var updated = existing with
        {
            Status = request.Archived ? CustomerStatus.Archived : CustomerStatus.Active,
        };
        customers.Save(updated);

        // The audit is written after Save, so a save that throws leaves no entry.
        await AuditAsync(
            actor,
            AuditAction.PartyArchived,
            AuditEntityType.Customer,
            request.Uid,
            AuditValue.FromText(existing.Status.ToString()),
            AuditValue.FromText(updated.Status.ToString()),
            cancellationToken).ConfigureAwait(false);

        return new CustomerOutcome(CustomerVerdict.Applied, request.Uid, null);
    }
}
