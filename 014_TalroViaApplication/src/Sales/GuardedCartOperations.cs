using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>
/// One cart quantity adjustment, as the shop screen speaks it.
/// </summary>
public readonly record struct CartQuantityStep(
  long LineId,
  decimal Delta,
  Guid? NegativeStockApprovedBy = null);

/// <summary>One line taken off the bill, as the shop screen speaks it.</summary>
public readonly record struct CartLineRemoval(long LineId);

/// <summary>
/// Adjusting a line's quantity on the shift's cart: a sale made under the handle, so sales-create.
/// </summary>
public sealed class AdjustCartQuantityOperation(
  SalesCart cart,
  IAuditWriter audit,
  Guid branchUid,
  Guid? registerUid)
  : GuardedOperation<CartQuantityStep, CartOperationResult>(audit, branchUid, registerUid)
{
  private readonly SalesCart cart = cart ?? throw new ArgumentNullException(nameof(cart));

  protected override PermissionKey RequiredPermission => Permissions.SalesCreate;
  protected override OriginationClass Originates => OriginationClass.None;
  protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

  protected override async Task<CartOperationResult> ExecuteAsync(UserActor actor, CartQuantityStep request,
    CancellationToken cancellationToken)
  {
    // A negative delta lowers the quantity; the approver id goes with the request for a step that
    // needs negative-stock approval.
    var result = cart.AdjustQuantity(
      request.LineId, request.Delta, request.NegativeStockApprovedBy, mayDropBillDiscount: true);

    // When the adjustment drops the bill discount, that decision leaves an audit row.
    if (result.BillDiscountDropped is { } dropped)
    {
      // The audit is awaited before the result returns, so the caller sees the result only after
      // the row is handed to the writer.
      await AuditAsync(actor, AuditAction.BillDiscountDropped, AuditEntityType.Sale, null,
          BillDiscountDropAudit.Before(dropped), BillDiscountDropAudit.After(dropped), cancellationToken)
        .ConfigureAwait(false);
    }

    return result;
  }
}

/// <summary>
/// One bill-discount drop, as the audit ledger speaks it.
///
/// <para>Shared by both operations that drop a discount, so they write the same text. Kept to the
/// discount's kind and value, the amount taken, the cause and the line.</para>
/// </summary>
internal static class BillDiscountDropAudit
{
  /// <summary>
  /// Numbers are written as scaled integers under the invariant culture, so the text is the same on
  /// any machine locale.
  /// </summary>
  internal static AuditValue Before(BillDiscountDropped dropped) => AuditValue.FromText(
    FormattableString.Invariant(
      $"kind={(dropped.Discount.IsPercentage ? "percentage" : "amount")};value_e4={(dropped.Discount.IsPercentage ? dropped.Discount.ScaledPercentage : dropped.Discount.Amount.ScaledUnits)};taken_e4={dropped.Amount.ScaledUnits}"));

  internal static AuditValue After(BillDiscountDropped dropped) => AuditValue.FromText(
    FormattableString.Invariant(
      $"discount=none;cause={(dropped.Cause == BillDiscountDropCause.LineRemoved ? "line_removed" : "quantity_lowered")};line={dropped.LineId};product_uid={dropped.ProductUid};item={dropped.ProductName}"));
}

/// <summary>Taking a line off the bill, the shop screen's trash button: sales-void-line.</summary>
public sealed class RemoveCartLineOperation(
  SalesCart cart,
  IAuditWriter audit,
  Guid branchUid,
  Guid? registerUid)
  : GuardedOperation<CartLineRemoval, CartOperationResult>(audit, branchUid, registerUid)
{
  private readonly SalesCart cart = cart ?? throw new ArgumentNullException(nameof(cart));

  /// <summary>
  /// Removal needs sales-void-line, not sales-create, so a cashier may be able to add lines and
  /// still be unable to remove them.
  /// </summary>
  protected override PermissionKey RequiredPermission => Permissions.SalesVoidLine;
  protected override OriginationClass Originates => OriginationClass.None;
  protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

  protected override async Task<CartOperationResult> ExecuteAsync(UserActor actor, CartLineRemoval request,
    CancellationToken cancellationToken)
  {
    // The same audit as the quantity step, through the shared texts, so both causes read alike in
    // the ledger.
    var result = cart.RemoveLine(request.LineId, mayDropBillDiscount: true);

    // When the removed line takes the bill discount with it, that decision leaves an audit row.
    if (result.BillDiscountDropped is { } dropped)
    {
      await AuditAsync(actor, AuditAction.BillDiscountDropped, AuditEntityType.Sale, null,
          BillDiscountDropAudit.Before(dropped), BillDiscountDropAudit.After(dropped), cancellationToken)
        .ConfigureAwait(false);
    }

    return result;
  }
}

/// <summary>
/// One pack offered for a cart line, worked out for the cashier.
///
/// <para><see cref="AvailableBreakdown"/> says what the stock could cover. <see cref="Available"/>
/// is the line's own share of it, and is what <see cref="StockNeed"/> is measured against.</para>
/// </summary>
public sealed record CartLinePack(
  Guid PackUid,
  string UnitCode,
  long Factor,
  Unit OwnUnit,
  Quantity StockNeed,
  Quantity? Available,
  Domain.Catalog.PackBreakdownResult AvailableBreakdown)
{
  /// <summary>
  /// Whether the line needs more than is available — a warning, never the end of the line.
  /// </summary>
  public bool IsShort => Available is { } a && StockNeed > a;
}
