/*
 * Previews the average cost of receiving a quantity of a product at a location. It returns null
 * instead of throwing when the product is unknown or the input cannot be used. The product is
 * resolved first because its base unit is needed to check the quantity and to fetch the current
 * stock position. That position, the quantity, the unit cost and any written line total then go to
 * ReceiptCostPreview.Of.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Procurement;

/// <summary>
/// LineTotalAsWritten is optional and is passed through unchanged to the preview.
/// </summary>
public sealed record AverageCostQuestion(
    Guid ProductUid,
    Guid LocationUid,
    Quantity Quantity,
    Money UnitCost,
    Money? LineTotalAsWritten = null);

public sealed class PreviewAverageCostOperation
    : GuardedOperation<AverageCostQuestion, AverageCostPreview?>
{
    private readonly IStockPositionQuery positions;
    private readonly IStockedProductQuery products;

    public PreviewAverageCostOperation(
        IStockPositionQuery positions,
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

    protected override PermissionKey RequiredPermission => Permissions.ProductViewCost;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<AverageCostPreview?> ExecuteAsync(
        UserActor actor,
        AverageCostQuestion request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (products.Find(request.ProductUid) is not { } product)
            return Task.FromResult<AverageCostPreview?>(null);

        // Rejects quantities that are unspecified, zero, negative or not already in the product's
        // base unit, since no conversion is attempted. Also rejects negative unit costs; a zero
        // unit cost passes.
        if (!request.Quantity.IsSpecified ||
            request.Quantity.ScaledUnits <= 0 ||
            !request.Quantity.Unit.Equals(product.BaseUnit) ||
            request.UnitCost.IsNegative)
            return Task.FromResult<AverageCostPreview?>(null);

        var preview = ReceiptCostPreview.Of(
            positions.At(request.ProductUid, request.LocationUid, product.BaseUnit),
            request.Quantity,
            request.UnitCost,
            request.LineTotalAsWritten);

        return Task.FromResult<AverageCostPreview?>(preview);
    }
}
