using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Archives one product. Reversible and never a delete: the product stays on record and can be restored.
///
/// A variant holding stock cannot be archived; a product whose stock, together with that of its active variants, is not zero
/// needs explicit confirmation. Archiving a parent cascades to its active variants.
/// </summary>
public sealed class ArchiveProductOperation : ProductOperation<ArchiveProductRequest>
{
    private readonly IUnitStore units;
    private readonly IStockOnHandQuery stock;

    internal ArchiveProductOperation(IProductStore products, IUnitStore units, IStockOnHandQuery stock,
        IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(products, audit, branchUid, registerUid, branchRole)
    {
        this.units = units;
        this.stock = stock;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductArchive;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;

    protected override async Task<CatalogEditOutcome> ExecuteAsync(UserActor actor, ArchiveProductRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        Product? target = Products.Find(request.ProductUid);
        if (target is null)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.UnknownProduct, request.ProductUid, default, "", default, default, "");
        }
        if (target.State == ProductState.Archived)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.AlreadyArchived, request.ProductUid, default, "", default, default, "");
        }

        // The unit is resolved so stock can be read in the product's unit. Variants are read in
        // the parent's unit, so the roll-up below assumes they share it.
        Unit? unit = units.Find(target.UnitCode)?.ToUnit(units.Find);
        if (unit is null)
        {
            throw new InvalidOperationException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Product {target.Uid} is measured in '{target.UnitCode}', which is not in the unit catalogue. " +
                $"CAT-UOM-008 makes a unit archivable and never deletable precisely so that this cannot happen."));
        }

        // Stock guard: a variant with stock is refused outright. Otherwise the product's stock is rolled up with that of its
        // active variants — exactly the ones the cascade is about to archive — and a non-zero total needs confirmation.
        StockOnHand onHand = stock.Read(target.Uid, unit);
        // A variant with stock is refused even when confirmation was given; confirmation only
        // covers parent roll-ups.
        if (target.IsVariant && !onHand.Quantity.IsZero)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.CannotArchiveWithStock, target.Uid, default, "", onHand.Quantity, onHand.Value, "");
        }
        // Only active variants are summed, matching the set the cascade archives, so archived
        // variants' stock does not trigger confirmation. For example, a parent with 0 on hand and
        // two active variants with 3 and 2 gives a total of 5, which needs confirmation.
        foreach (Product variant in Products.VariantsOf(target.Uid, includeArchived: false))
        {
            StockOnHand childStock = stock.Read(variant.Uid, unit);
            onHand = onHand with
            {
                Quantity = onHand.Quantity + childStock.Quantity,
                Value = onHand.Value + childStock.Value,
            };
        }
        // A total that nets to zero, for instance +2 and -2 across variants, passes without
        // confirmation.
        if (!onHand.Quantity.IsZero && !request.Confirmed)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.NeedsConfirmationWithStock, target.Uid, default, "", onHand.Quantity,
                onHand.Value, "");
        }

        // Cascade to every active child variant. Restoring a parent does not revive its variants.
        foreach (Product variant in Products.VariantsOf(target.Uid, includeArchived: false))
        {
            // The variant is re-read so the archived row starts from the freshest stored copy,
            // falling back to the listed one if the re-read finds nothing.
            Product childBefore = Products.Find(variant.Uid) ?? variant;
            Products.Update(childBefore with { State = ProductState.Archived });
            // The before value is the literal 1, not read from the variant's state.
            await AuditAsync(actor, AuditAction.ProductArchived, AuditEntityType.Product, childBefore.Uid,
                    before: AuditValue.FromNumber(1),
                    after: AuditValue.FromNumber((long)ProductState.Archived),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // The parent is archived after its variants, so a failure partway through leaves the
        // parent active and the archive can be rerun on the remaining active variants.
        Products.Update(target with { State = ProductState.Archived });
        await AuditAsync(actor, AuditAction.ProductArchived, AuditEntityType.Product, target.Uid,
                before: AuditValue.FromNumber(1),
                after: AuditValue.FromNumber((long)ProductState.Archived),
                cancellationToken)
            .ConfigureAwait(false);

        // The reported quantity and value are the rolled-up totals, including the archived
        // variants.
        return new CatalogEditOutcome(CatalogEditVerdict.Applied, target.Uid, default, "", onHand.Quantity, onHand.Value, "");
    }
}

/// <summary>
/// Restores an archived product to the active state. Restore is parent-only: archived variants stay archived until restored
/// explicitly.
/// </summary>
public sealed class RestoreProductOperation : ProductOperation<Guid>
{
    internal RestoreProductOperation(IProductStore products, IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(products, audit, branchUid, registerUid, branchRole) { }

    protected override PermissionKey RequiredPermission => Permissions.ProductArchive;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;

    protected override async Task<CatalogEditOutcome> ExecuteAsync(UserActor actor, Guid request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        Product? target = Products.Find(request);
        if (target is null)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.UnknownProduct, request, default, "", default, default, "");
        }
        // Restoring an active product is a no-op outcome with no write and no audit entry.
        if (target.State == ProductState.Active)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.NoChange, request, default, "", default, default, "");
        }

        // Only this product changes state; its variants are not looked up.
        Products.Update(target with { State = ProductState.Active });
        await AuditAsync(actor, AuditAction.ProductRestored, AuditEntityType.Product, request,
                before: AuditValue.FromNumber((long)ProductState.Archived),
                after: AuditValue.FromNumber((long)ProductState.Active),
                cancellationToken)
            .ConfigureAwait(false);

        return new CatalogEditOutcome(CatalogEditVerdict.Applied, request, default, "", default, default, "");
    }
}
