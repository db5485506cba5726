using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>Sets one product's reorder figures at one location, replacing whatever it had.</summary>
/// <remarks>
///   <para>A coordinator-only change (<see cref="Permissions.InventoryReplenishmentManage"/>).</para>
///   <para>
///     A product the store does not carry returns <see langword="false"/> before any row is touched, and the audit row waits until the write has happened.
///   </para>
/// </remarks>
[EditionFeature(Feature.Inventory)]
public sealed class SetReplenishmentLevelsOperation : GuardedOperation<ReplenishmentLevels, bool>
{
    private readonly IStockedProductQuery products;
    private readonly IReplenishmentStore levels;

    internal SetReplenishmentLevelsOperation(
        IStockedProductQuery products,
        IReplenishmentStore levels,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.products = products;
        this.levels = levels;
    }

    /// <summary>The right to change a location's reorder figures.</summary>
    protected override PermissionKey RequiredPermission => Permissions.InventoryReplenishmentManage;

    /// <summary>Coordinator-only; a server that claims a branch did this is believed only from the coordinator.</summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>A locked desktop configures nothing.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>A refused change names the product it was about.</summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    /// <remarks>
    ///   <para>
    ///     The save is a replace of one row, never a read-adjust-write, so the last save wins; the before-value is read once, up front, and written to the audit with the new figures.
    ///   </para>
    /// </remarks>
    protected override async Task<bool> ExecuteAsync(UserActor actor, ReplenishmentLevels request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // An unknown product stops the operation here, before any read, save or audit row, and the
        // caller gets false.
        if (products.Find(request.ProductUid) is not { } product)
        {
            return false;
        }

        // Read before the save, otherwise the audit's before-value would show the new figures; it
        // is read on the catalog's base unit, the same unit Describe converts to.
        var before = levels.Find(request.ProductUid, request.LocationUid, product.BaseUnit);
        // A replace of the whole row: whatever the product had at this location is overwritten.
        levels.Save(request);

        // Runs only after the save; if the save throws, no audit row claims a change that never
        // happened.
        await AuditAsync(
            actor,
            AuditAction.ProductEdited,
            AuditEntityType.Product,
            request.ProductUid,
            before is null ? AuditValue.Absent : AuditValue.FromText(Describe(before)),
            AuditValue.FromText(Describe(request)),
            cancellationToken).ConfigureAwait(false);

        return true;
    }

    /// <summary>One location's three figures, as three scaled counts in the base unit — invariant, so the audit reads the same everywhere.</summary>
    private static string Describe(ReplenishmentLevels levels)
    {
        // The invariant culture keeps the digits free of locale grouping or separators, so the
        // before and after strings compare the same way on every machine.
        return FormattableString.Invariant(
            $"min={levels.Minimum.ToBase().ScaledUnits};reorder_at={levels.ReorderPoint.ToBase().ScaledUnits};reorder_qty={levels.ReorderQuantity.ToBase().ScaledUnits}");
    }
}
