/*
 * Reads one product's details and enriches them before returning, for a caller allowed to view the
 * catalog. The country is read once and passed to both the details read and the unit read. The lot
 * panel and the unit panel are each filled only when their optional source was injected and the
 * item is lot-tracked or serial-tracked. The cost fields are then either kept and flagged, or
 * removed by WithoutCost, depending on PRODUCT_VIEW_COST.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Catalog;

public sealed class ViewProductDetailsOperation(
    IProductDetailsSource source,
    IProductLotSource? lots,
    IProductUnitSource? units,
    Func<DateOnly> today,
    Func<string> country,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<ProductDetailsRequest, ProductDetails?>(audit, branchUid, registerUid, branchRole: null)
{
    private readonly IProductDetailsSource _source = source ?? throw new ArgumentNullException(nameof(source));
    private readonly IProductLotSource? _lots = lots;
    private readonly IProductUnitSource? _units = units;
    private readonly Func<DateOnly> _today = today ?? throw new ArgumentNullException(nameof(today));
    private readonly Func<string> _country = country ?? throw new ArgumentNullException(nameof(country));

    /// <summary>
    /// Cost visibility is not gated here; it is settled on each call at the end of ExecuteAsync.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.CatalogView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<ProductDetails?> ExecuteAsync(
        UserActor actor, ProductDetailsRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var country = _country();
        var details = _source.Read(request, country);
        // An unknown product returns null before any panel source or the date function is called.
        if (details is null) return Task.FromResult<ProductDetails?>(null);

        // The two panels are filled only when this kind of item uses them.
        if (_lots is not null && details.IsLotTracked)
        {
            // A negative MaxLots becomes zero, and the date comes from the injected function.
            var lots = _lots.Read(details.ProductUid, _today(), Math.Max(0, request.MaxLots));
            details = details with
            {
                Lots = lots.Lots, LotCount = lots.Count, LotsOnHand = lots.OnHand, LotsSellable = lots.Sellable
            };
        }

        if (_units is not null && details.IsSerialTracked)
        {
            // MaxUnits is clamped to zero in the same way.
            var units = _units.Read(details.ProductUid, Math.Max(0, request.MaxUnits),
                request.PreferredUnitUid, country);
            details = details with { Units = units.Units, UnitCount = units.Count };
        }

        // Cost and margin are sent only to a caller who holds the permission.
        var result = actor.Permissions.Has(Permissions.ProductViewCost)
            ? details with { ShowsCost = true }
            : details.WithoutCost();
        return Task.FromResult<ProductDetails?>(result);
    }
}
