using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Archives one pack level by uid, idempotently.
///
/// <para>
/// Taking a pack down is a distinct business action from editing the catalogue, and it is undone by
/// <see cref="RestorePackLevelOperation"/>.
/// </para>
/// </summary>
public sealed class ArchivePackLevelOperation : PackLevelOperation<Guid>
{
    internal ArchivePackLevelOperation(
        IProductStore products, IPackLevelStore packs, IUnitStore units,
        IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(products, packs, units, audit, branchUid, registerUid, branchRole)
    {
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;

    protected override async Task<PackLevelOutcome> ExecuteAsync(
        UserActor actor, Guid request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var before = Packs.Find(request);
        if (before is null)
            return new(PackLevelVerdict.UnknownPack, Guid.Empty, request, null);

        // Idempotent: asking again is not a conflict; the state the caller asked for already holds.
        if (before.IsArchived)
            return new(PackLevelVerdict.NoChange, before.ProductUid, before.Uid, null);

        // Archiving a default clears it in the same write.
        var after = before with { IsArchived = true, IsDefaultSell = false, IsDefaultBuy = false };

        Packs.Save([after]);

        var costIsVisible = actor.Permissions.Has(Permissions.ProductViewCost);

        await AuditAsync(
            actor,
            AuditAction.PackLevelChanged,
            AuditEntityType.Product,
            before.ProductUid,
            AuditValue.FromText(Render(before, costIsVisible)),
            AuditValue.FromText(Render(after, costIsVisible)),
            cancellationToken)
            .ConfigureAwait(false);

        return new(
            PackLevelVerdict.Applied,
            before.ProductUid,
            before.Uid,
            ForActor(actor, after));
    }
}
