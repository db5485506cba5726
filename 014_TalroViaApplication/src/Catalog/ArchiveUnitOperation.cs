using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Archive or restore a unit. Archiving never deletes the unit: it is only
/// flagged as archived.
///
/// Archiving the default unit (piece) is refused. Archiving a shipped unit
/// that products still use is refused as well, with the count of those
/// products.
/// </summary>
public sealed class ArchiveUnitOperation
    : GuardedOperation<(Guid Uid, bool Archived), UnitOutcome>
{
    private readonly IUnitStore units;

    internal ArchiveUnitOperation(
        IUnitStore units,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.units = units;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    // See SaveUnitOperation: refused against a locked terminal.
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Unit;

    protected override async Task<UnitOutcome> ExecuteAsync(
        UserActor actor, (Guid Uid, bool Archived) request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Archived units stay in the list, so restoring finds them by Uid like any other unit.
        UnitDefinition? existing = this.units.List().FirstOrDefault(unit => unit.Uid == request.Uid);
        if (existing is null)
            return new UnitOutcome(UnitVerdict.Unknown, request.Uid, string.Empty, 0);

        // Asking for the state the unit is already in returns NoChange without writing or
        // auditing.
        if (existing.IsArchived == request.Archived)
            return new UnitOutcome(UnitVerdict.NoChange, existing.Uid, existing.Code, 0);

        if (request.Archived)
        {
            // The default unit is matched by its exact lower-case code; it can never be archived,
            // but the restore path is not checked here.
            if (string.Equals(existing.Code, "piece", StringComparison.Ordinal))
                return new UnitOutcome(UnitVerdict.DefaultUnit, existing.Uid, existing.Code, 0);

            // Only a shipped unit is checked for products still using it.
            if (UnitRules.IsShipped(existing))
            {
                int using_ = this.units.CountProductsUsing(existing.Code);
                if (using_ > 0)
                    return new UnitOutcome(
                        UnitVerdict.ArchiveBlockedInUse, existing.Uid, existing.Code, using_);
            }
        }

        // Archiving only sets the flag; the unit record stays in the store, so it can be restored
        // later.
        UnitDefinition saved = existing with { IsArchived = request.Archived };
        this.units.Update(saved);

        await this.AuditAsync(
            actor,
            AuditAction.UnitChanged,
            AuditEntityType.Unit,
            saved.Uid,
            AuditValue.FromText(UnitRules.Describe(existing)),
            AuditValue.FromText(UnitRules.Describe(saved)),
            cancellationToken).ConfigureAwait(false);

        return new UnitOutcome(UnitVerdict.Applied, saved.Uid, saved.Code, 0);
    }
}
