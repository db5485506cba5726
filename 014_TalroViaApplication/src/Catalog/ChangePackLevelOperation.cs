using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Changes a unit that already exists: its unit, its size, its prices, the roles it plays and its place in the list.
///
/// <para>
/// What the request leaves out is carried forward from the stored unit. Archiving and restoring are their own operations,
/// <see cref="ArchivePackLevelOperation"/> and <see cref="RestorePackLevelOperation"/>.
/// </para>
/// </summary>
public sealed class ChangePackLevelOperation : PackLevelOperation<ChangePackLevelRequest>
{
    internal ChangePackLevelOperation(
        IProductStore products, IPackLevelStore packs, IUnitStore units,
        IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(products, packs, units, audit, branchUid, registerUid, branchRole)
    {
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;

    protected override async Task<PackLevelOutcome> ExecuteAsync(
        UserActor actor, ChangePackLevelRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Everything below is read from the stored level, since the request carries only the
        // fields that change.
        var before = Packs.Find(request.PackUid);
        if (before is null)
            return new(PackLevelVerdict.UnknownPack, Guid.Empty, request.PackUid, null);

        var product = Products.Find(before.ProductUid);
        if (product is null)
            return new(PackLevelVerdict.UnknownProduct, before.ProductUid, before.Uid, null);

        var existing = Packs.ForProduct(before.ProductUid, includeArchived: true);

        if (!CanHavePacks(product, out var productUnit))
            return new(PackLevelVerdict.ProductCannotHavePacks, before.ProductUid, before.Uid, null);

        // Archiving and restoring are operations of their own, so neither goes through here.
        if (before.IsArchived)
            return new(PackLevelVerdict.NoChange, before.ProductUid, before.Uid, null);

        var unitCode = request.UnitCode ?? before.UnitCode;

        if (string.IsNullOrWhiteSpace(unitCode))
            return new(PackLevelVerdict.UnknownUnit, before.ProductUid, before.Uid, null);

        // Only a unit the request names is checked against the unit store, so a stored unit that
        // has since been archived can still be kept.
        if (request.UnitCode is not null && Units.Find(request.UnitCode) is not { IsArchived: false })
            return new(PackLevelVerdict.UnknownUnit, before.ProductUid, before.Uid, null);

        // Checked against the resolved unit, so a request that leaves the unit out is still held
        // to this rule.
        if (string.Equals(unitCode, product.UnitCode, StringComparison.Ordinal))
            return new(PackLevelVerdict.UnitIsTheBase, before.ProductUid, before.Uid, null);

        // The level being changed is left out, so keeping its own unit does not count as a clash.
        if (existing.Any(level => level.Uid != before.Uid && !level.IsArchived && string.Equals(level.UnitCode, unitCode, StringComparison.Ordinal)))
            return new(PackLevelVerdict.UnitAlreadyAPack, before.ProductUid, before.Uid, null);

        // Carried forward if the request did not say; a new count is resolved the way an added pack's is.
        var factor = before.Factor;
        if (request.HoldsCount is { } holds
            && ResolveFactor(holds, request.HoldsOfPackUid, existing, out factor) is { } factorVerdict)
            return new(factorVerdict, before.ProductUid, before.Uid, null);

        if (
            !FitsRootBase(factor, productUnit)
        )
            return new(PackLevelVerdict.FactorOutOfRange, before.ProductUid, before.Uid, null);

        // Another of this product's live units may not already be that many.
        if (existing.Any(level => level.Uid != before.Uid && !level.IsArchived && level.Factor == factor))
            return new(PackLevelVerdict.FactorAlreadyHeld, before.ProductUid, before.Uid, null);

        var costIsVisible = actor.Permissions.Has(Permissions.ProductViewCost);

        var after = before with
        {
            UnitCode = unitCode,
            Factor = factor,
            SellPrice = request.SellPrice ?? before.SellPrice,
            Cost = request.SetCost ? request.Cost : before.Cost,
            IsSold = request.IsSold ?? before.IsSold,
            IsBought = request.IsBought ?? before.IsBought,
            // A default left unspecified is carried forward only while the pack keeps that role.
            IsDefaultSell = request.IsDefaultSell ?? (before.IsDefaultSell && (request.IsSold ?? before.IsSold)),
            IsDefaultBuy = request.IsDefaultBuy ?? (before.IsDefaultBuy && (request.IsBought ?? before.IsBought)),
            Ordinal = request.Ordinal ?? before.Ordinal,
        };

        // Checked on the merged level, so clearing the price on a sold pack, or selling one that
        // has no price, is refused.
        if (after.IsSold && after.SellPrice is null)
            return new(PackLevelVerdict.PriceMissing, before.ProductUid, before.Uid, null);

        if (
            IsNegative(after.SellPrice) ||
            IsNegative(after.Cost)
        )
            return new(PackLevelVerdict.PriceNegative, before.ProductUid, before.Uid, null);

        if (after.SellPrice is { } changedSell && PackPriceAboveMrp(product, changedSell, after.Factor))
            return new(PackLevelVerdict.PriceAboveMrp, before.ProductUid, before.Uid, null);

        if (after.SellPrice is { } changedFloor && PackPriceBelowMinimum(product, changedFloor, after.Factor))
            return new(PackLevelVerdict.PriceBelowMinimum, before.ProductUid, before.Uid, null);

        // Setting a cost takes the right to see it.
        if (request.SetCost && request.Cost is not null && !costIsVisible)
            return new(PackLevelVerdict.CostNotPermitted, before.ProductUid, before.Uid, null);

        // A default role on a unit that does not play that role is refused, the same way `AddPackLevelOperation` refuses it.
        if ((request.IsDefaultSell ?? false) && !after.IsSold)
            return new(PackLevelVerdict.DefaultNotAvailable, before.ProductUid, before.Uid, null);

        if ((request.IsDefaultBuy ?? false) && !after.IsBought)
            return new(PackLevelVerdict.DefaultNotAvailable, before.ProductUid, before.Uid, null);

        var changed = new List<PackLevel>();
        // Passing after.Uid keeps the changed level out of the clearing, so its own new flags
        // survive.
        changed.AddRange(AddPackLevelOperation.ClearedDefaults(existing, after, after.Uid));
        changed.Add(after);
        Packs.Save(changed);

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
