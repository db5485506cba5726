/*
 * Splits a main product's stock across its variants after checking the request and converting each
 * share into base units. The parent product and its unit are looked up first, and a missing
 * product or a product without variants stops the request early. Each nonzero share is converted
 * from the parent's unit into a base amount. The converted moves, the client key, the unit moves
 * and the note are then passed to the distributor as one distribution. Only a write that moved
 * stock and was not replayed is audited.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Features.Variants;

/// <summary>
/// Quantity is given in the parent product's unit, because the operation converts it with the
/// parent's unit, and a null BatchUid is passed on unchanged.
/// </summary>
[EditionFeature(Feature.MultiLocation)]
public readonly record struct VariantShare(
    Guid LocationUid,
    Guid? BatchUid,
    Guid VariantUid,
    decimal Quantity
);

/// <summary>
/// Units and Note go to the distributor without any checks here, and ClientKey only travels inside
/// the distribution.
/// </summary>
[EditionFeature(Feature.MultiLocation)]
public sealed record DistributeVariantStockRequest(
    Guid ParentUid,
    Guid ClientKey,
    IReadOnlyList<VariantShare> Shares,
    IReadOnlyList<VariantUnitMove> Units,
    string Note = ""
);

[EditionFeature(Feature.MultiLocation)]
public sealed class DistributeVariantStockOperation
    : GuardedOperation<DistributeVariantStockRequest, VariantStockDistributionWrite>
{
    private readonly IProductStore products;
    private readonly IUnitStore units;
    private readonly IVariantStockDistributor distributor;

    public DistributeVariantStockOperation(
        IProductStore products,
        IUnitStore units,
        IVariantStockDistributor distributor,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null
    )
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(distributor);
        this.products = products;
        this.units = units;
        this.distributor = distributor;
    }

    /// <summary>
    /// The base class enforces both permissions, the lock block and the origination class declared
    /// by these overrides.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override PermissionKey? AlsoRequiredPermission => Permissions.InventoryAdjust;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override async Task<VariantStockDistributionWrite> ExecuteAsync(
        UserActor actor,
        DistributeVariantStockRequest request,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var parent = products.Find(request.ParentUid);
        // The unit is looked up only when the parent exists, so a missing parent and a missing
        // unit give the same UnknownProduct verdict.
        var parentUnit = parent is null ? null : units.Find(parent.UnitCode);

        if (parent is null || parentUnit is null)
        {
            return new VariantStockDistributionWrite(
                VariantStockDistributionVerdict.UnknownProduct,
                null,
                null,
                false,
                default,
                null
            );
        }

        if (!products.HasVariants(parent.Uid))
        {
            return new VariantStockDistributionWrite(
                VariantStockDistributionVerdict.NotAMainProduct,
                null,
                null,
                false,
                default,
                null
            );
        }

        // The store's own lookup is handed to ToUnit as a resolver.
        var unit = parentUnit.ToUnit(units.Find);
        var moves = new List<VariantStockMove>(request.Shares.Count);
        foreach (var share in request.Shares)
        {
            // One negative share rejects the whole request and names its variant, and any moves
            // already collected are dropped before anything is written.
            if (share.Quantity < 0m)
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.QuantityNotAllowed,
                    null,
                    null,
                    false,
                    share.VariantUid,
                    null
                );
            }

            // Zero shares add no move, so a request whose shares are all zero still reaches the
            // distributor with an empty move list.
            if (share.Quantity == 0m)
            {
                continue;
            }

            try
            {
                // Conversion can throw for a value out of range or too large, and both exceptions
                // below map to the same verdict as a negative quantity.
                var amount = Quantity.FromDecimal(share.Quantity, unit).ToBase();
                moves.Add(new VariantStockMove(
                    share.LocationUid,
                    share.BatchUid,
                    share.VariantUid,
                    amount
                ));
            }
            catch (ArgumentOutOfRangeException)
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.QuantityNotAllowed,
                    null,
                    null,
                    false,
                    share.VariantUid,
                    null
                );
            }
            catch (OverflowException)
            {
                return new VariantStockDistributionWrite(
                    VariantStockDistributionVerdict.QuantityNotAllowed,
                    null,
                    null,
                    false,
                    share.VariantUid,
                    null
                );
            }
        }

        var distribution = new VariantStockDistribution(
            request.ParentUid,
            request.ClientKey,
            moves,
            request.Units,
            request.Note
        );

        // An empty OwnRegisterUid is sent as null.
        var written = await distributor.DistributeToVariantsAsync(
            actor.UserUid,
            OwnRegisterUid == Guid.Empty
                ? null
                : OwnRegisterUid,
            distribution,
            cancellationToken
        ).ConfigureAwait(false);

        // A write flagged Replayed is not audited again, and neither is one that moved nothing.
        if (written.Moved && !written.Replayed)
        {
            // Document numbers are comma-joined, and null counts as none, so two documents A and B
            // with three moves and one unit move give "A,B reason=... shares=3 units=1". Here
            // shares counts only nonzero moves, not every request share.
            await AuditAsync(
                actor,
                AuditAction.StockAdjusted,
                AuditEntityType.Product,
                request.ParentUid,
                AuditValue.Absent,
                AuditValue.FromText(FormattableString.Invariant($"{string.Join(",", written.DocumentNumbers ?? Array.Empty<string>())} reason={MovementReason.VariantChange} shares={moves.Count} units={request.Units.Count}")),
                cancellationToken,
                null,
                MovementReason.VariantChange.ToString()
            ).ConfigureAwait(false);
        }

        // The distributor's result is returned unchanged, whether or not it was audited.
        return written;
    }
}
