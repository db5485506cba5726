/*
 * Validates a request to add a pack level to a product, then saves it with any sibling levels
 * whose default roles it takes over, and writes an audit entry. ExecuteAsync runs its checks in a
 * fixed order and returns the verdict of the first one that fails, without saving anything. The
 * permission, origination and lock rules are overrides that the base class consumes.
 * ClearedDefaults is shared with ChangePackLevelOperation, which calls it with the edited level's
 * uid.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Adds a pack unit to a product — a PACK of 6, a Ctn of 12 — with its size, its prices and the roles it plays.
///
/// <para>
/// A unit the product already holds as a live pack is refused outright (<see cref="PackLevelVerdict.UnitAlreadyAPack"/>)
/// rather than overwritten; the way to change its price is <see cref="ChangePackLevelOperation"/>.
/// </para>
/// </summary>
public sealed class AddPackLevelOperation : PackLevelOperation<AddPackLevelRequest>
{
    private readonly IIdGenerator ids;

    internal AddPackLevelOperation(
        IProductStore products, IPackLevelStore packs, IUnitStore units, IIdGenerator ids,
        IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(products, packs, units, audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(ids);
        this.ids = ids;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;

    protected override async Task<PackLevelOutcome> ExecuteAsync(
        UserActor actor, AddPackLevelRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var product = Products.Find(request.ProductUid);
        if (product is null)
            return new(PackLevelVerdict.UnknownProduct, request.ProductUid, default, null);

        if (!CanHavePacks(product, out var productUnit))
            return new(PackLevelVerdict.ProductCannotHavePacks, request.ProductUid, default, null);

        // This list includes archived levels. The unit and factor checks look only at live ones,
        // but the ordinal below counts them all, so a new level never reuses an archived level's
        // ordinal.
        var existing = Packs.ForProduct(request.ProductUid, includeArchived: true);

        // This check runs before the unit lookup, so a code equal to the product's own unit
        // returns UnitIsTheBase rather than UnknownUnit, even if that unit is archived.
        if (string.Equals(request.UnitCode, product.UnitCode, StringComparison.Ordinal))
            return new(PackLevelVerdict.UnitIsTheBase, request.ProductUid, default, null);

        if (string.IsNullOrWhiteSpace(request.UnitCode) || Units.Find(request.UnitCode) is not { IsArchived: false })
            return new(PackLevelVerdict.UnknownUnit, request.ProductUid, default, null);

        // An archived level with the same unit does not block this. A second level is created
        // beside it instead of restoring the old one.
        if (existing.Any(level => !level.IsArchived && string.Equals(level.UnitCode, request.UnitCode, StringComparison.Ordinal)))
            return new(PackLevelVerdict.UnitAlreadyAPack, request.ProductUid, default, null);

        // A non-null verdict means the factor could not be resolved. When the verdict is null,
        // factor holds the resolved size.
        if (ResolveFactor(request.HoldsCount, request.HoldsOfPackUid, existing, out var factor) is { } beforeFactorVerdict)
            return new(beforeFactorVerdict, request.ProductUid, default, null);

        if (
            !FitsRootBase(factor, productUnit)
        )
            return new(PackLevelVerdict.FactorOutOfRange, request.ProductUid, default, null);

        if (existing.Any(level => !level.IsArchived && level.Factor == factor))
            return new(PackLevelVerdict.FactorAlreadyHeld, request.ProductUid, default, null);

        // A level that is not sold may have no price.
        if (request.IsSold && request.SellPrice is null)
            return new(PackLevelVerdict.PriceMissing, request.ProductUid, default, null);

        if (
            IsNegative(request.SellPrice) ||
            IsNegative(request.Cost)
        )
            return new(PackLevelVerdict.PriceNegative, request.ProductUid, default, null);

        // The price check gets the factor because the price covers the whole pack, not one base
        // unit.
        if (request.SellPrice is { } sell && PackPriceAboveMrp(product, sell, factor))
            return new(PackLevelVerdict.PriceAboveMrp, request.ProductUid, default, null);

        if (request.SellPrice is { } floor && PackPriceBelowMinimum(product, floor, factor))
            return new(PackLevelVerdict.PriceBelowMinimum, request.ProductUid, default, null);

        var costIsVisible = actor.Permissions.Has(Permissions.ProductViewCost);
        // The check fails only when a cost is supplied. A null cost passes even without the right
        // to view cost, and the same flag later decides what Render shows in the audit text.
        if (request.Cost is not null && !costIsVisible)
            return new(PackLevelVerdict.CostNotPermitted, request.ProductUid, default, null);

        // && binds tighter than ||, so each default flag is checked only against its own role.
        if (
            request.IsDefaultSell && !request.IsSold ||
            request.IsDefaultBuy && !request.IsBought
        )
            return new(PackLevelVerdict.DefaultNotAvailable, request.ProductUid, default, null);

        // For example, with existing ordinals 0, 1 and 3 and no ordinal in the request, the new
        // level gets 4.
        var level = new PackLevel(
            ids.NewId(),
            request.ProductUid,
            request.UnitCode,
            factor,
            request.SellPrice,
            request.Cost,
            request.IsSold,
            request.IsBought,
            request.IsDefaultSell,
            request.IsDefaultBuy,
            IsArchived: false,
            request.Ordinal ?? (existing.Count == 0 ? 0 : existing.Max(c => c.Ordinal) + 1));

        // A second "sells by default" clears the first.
        var changed = new List<PackLevel>();
        changed.AddRange(ClearedDefaults(existing, level, level.Uid));
        changed.Add(level);
        // The cleared siblings and the new level go to the store in a single Save call.
        Packs.Save(changed);

        await AuditAsync(
            actor,
            AuditAction.PackLevelChanged,
            AuditEntityType.Product,
            request.ProductUid,
            AuditValue.Absent,
            AuditValue.FromText(Render(level, costIsVisible)),
            cancellationToken)
            .ConfigureAwait(false);

        return new(
            PackLevelVerdict.Applied,
            request.ProductUid,
            level.Uid,
            ForActor(actor, level));
    }

    /// <summary>
    /// A flag is dropped from a level only when the changed level sets that same flag. For example,
    /// if a sibling is the default sell and the changed level is too, the sibling's IsDefaultSell
    /// becomes false; a changed level that is not the default sell leaves the sibling as it is.
    /// </summary>
    internal static IEnumerable<PackLevel> ClearedDefaults(IReadOnlyList<PackLevel> levels, PackLevel changed, Guid exceptUid)
    {
        foreach (var candidate in levels)
        {
            if (candidate.Uid == exceptUid)
                continue;

            var cleared = candidate with
            {
                IsDefaultSell = candidate.IsDefaultSell && !changed.IsDefaultSell,
                IsDefaultBuy = candidate.IsDefaultBuy && !changed.IsDefaultBuy,
            };

            // A level differs from its cleared copy only when one of its flags went from true to
            // false, so untouched levels are not yielded and not saved again.
            if (cleared != candidate)
                yield return cleared;
        }
    }
}
