using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Application.Security;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Passed straight to the position query along with the product's base unit; the two day counts are
/// optional and forwarded unchanged.
/// </summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct BatchStockQuery(
    Guid ProductUid,
    Guid LocationUid,
    DateOnly BusinessDay,
    int? ReturnDays,
    int? DiscountDays);

/// <summary>
/// Where live stock sits, broken out by batch state (<c>d37</c>) — the table a
/// person checks that a recall has emptied <i>every</i> bin of the quarantined
/// batch, which <c>SapStockView</c> cannot tell them since, it being
/// SAP-shaped, has no notion of a batch at all.
///
/// Operational like browsing stock (<c>d15</c>) and not audited, and
/// deliberately not locked against a count: stock moves while a count is
/// running, and the shift's own blind sheet (<c>d11</c>) is what reconciles
/// against a position pinned when it was opened, not this one on screen.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed class ViewBatchStockOperation
    : GuardedOperation<BatchStockQuery, IReadOnlyList<BatchChoice>>
{
    private readonly IBatchPositionQuery positions;
    private readonly IStockedProductQuery products;

    public ViewBatchStockOperation(
        IBatchPositionQuery positions,
        IStockedProductQuery products,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(products);
        this.positions = positions;
        this.products = products;
    }

    /// <summary>
    /// Gated by the sales permission rather than an inventory one, so anyone who can sell can see
    /// stock per batch.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.SalesCreate;
    protected override OriginationClass Originates => OriginationClass.None;
    /// <summary>
    /// No BlockedWhileLocked override here, unlike the other batch operations.
    /// </summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Batch;

    protected override Task<IReadOnlyList<BatchChoice>> ExecuteAsync(
        UserActor actor,
        BatchStockQuery request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // An unknown product gives an empty list, not an error, so the screen cannot tell it apart
        // from a product with no stock.
        if (products.Find(request.ProductUid) is not { } product)
        {
            return Task.FromResult<IReadOnlyList<BatchChoice>>(Array.Empty<BatchChoice>());
        }

        // The position port's FefoAt is built for selling, and happens to be
        // exactly the state-tagged list this screen wants.
        return Task.FromResult(positions.FefoAt(
            request.ProductUid,
            request.LocationUid,
            product.BaseUnit,
            request.BusinessDay,
            request.ReturnDays,
            request.DiscountDays));
    }
}
