using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Restores an archived pack level by uid, idempotently.
///
/// <para>
/// The other half of <see cref="ArchivePackLevelOperation"/>: a unit that is already live reports
/// <see cref="PackLevelVerdict.NoChange"/>.
/// </para>
/// </summary>
public sealed class RestorePackLevelOperation : PackLevelOperation<Guid>
{
    internal RestorePackLevelOperation(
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

        // Idempotent, as in `ArchivePackLevelOperation`: already alive reports clean, not Conflict.
        if (!before.IsArchived)
            return new(PackLevelVerdict.NoChange, before.ProductUid, before.Uid, null);

        // The product is checked only after the level is known to be archived, so a live level
        // reports NoChange even if its product is gone.
        var product = Products.Find(before.ProductUid);
        if (product is null)
            return new(PackLevelVerdict.UnknownProduct, before.ProductUid, before.Uid, null);

        if (!CanHavePacks(product))
            return new(PackLevelVerdict.ProductCannotHavePacks, before.ProductUid, before.Uid, null);

        // A restored unit may not bring back a size another live unit of the product already holds.
        var held = Packs.ForProduct(before.ProductUid, includeArchived: true);
        if (held.Any(level => level.Uid != before.Uid && !level.IsArchived && level.Factor == before.Factor))
            return new(PackLevelVerdict.FactorAlreadyHeld, before.ProductUid, before.Uid, null);

        // The default flags stay false, as archiving cleared them; restoring does not bring back a
        // default role.
        var after = before with { IsArchived = false };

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
