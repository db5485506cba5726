/*
 * Builds approval requests for stock operations: each public factory picks an operation and a
 * requester/approver permission pair, then passes them with the amount to one shared builder.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Inventory;

public static class StockApprovalRequests
{
	public static ApprovalRequest Adjustment(UserActor requester, long requestedScaledUnits, Currency currency, string subject)
		=> Build(
			requester,
			ApprovableOperation.StockAdjustment,
			Permissions.InventoryAdjust,
			Permissions.ApproveStockAdjustment,
			requestedScaledUnits,
			currency,
			subject);

	public static ApprovalRequest LossOrTheft(UserActor requester, long requestedScaledUnits, Currency currency, string subject)
		=> Build(
			requester,
			ApprovableOperation.StockLoss,
			Permissions.InventoryAdjust,
			Permissions.ApproveStockAdjustment,
			requestedScaledUnits,
			currency,
			subject);

	public static ApprovalRequest Void(UserActor requester, long requestedScaledUnits, Currency currency, string subject)
		=> Build(
			requester,
			ApprovableOperation.StockAdjustmentVoid,
			Permissions.InventoryAdjust,
			Permissions.ApproveStockAdjustment,
			requestedScaledUnits,
			currency,
			subject);

	/// <summary>
	/// Unlike the other three factories, which share the inventory-adjust and stock-adjustment
	/// approval permissions, counts use the count-apply and count-approval permissions.
	/// </summary>
	public static ApprovalRequest Count(UserActor requester, long requestedScaledUnits, Currency currency, string subject)
		=> Build(
			requester,
			ApprovableOperation.StockCount,
			Permissions.InventoryCountApply,
			Permissions.ApproveStockCount,
			requestedScaledUnits,
			currency,
			subject);

	private static ApprovalRequest Build(UserActor requester, ApprovableOperation operation, PermissionKey requesterPermission, PermissionKey approverPermission, long requestedScaledUnits, Currency currency, string subject)
	{
		ArgumentNullException.ThrowIfNull(requester);

		// The amount is stored as its magnitude, so -250 and 250 give the same request, and
		// Math.Abs throws OverflowException for long.MinValue. The money value is attached only
		// when the requester may view cost and is otherwise null. A null subject becomes empty.
		return new ApprovalRequest(
			operation,
			requesterPermission,
			approverPermission,
			Math.Abs(requestedScaledUnits),
			null,
			requester.Permissions.Has(Permissions.ProductViewCost)
				? Money.FromScaledUnits(Math.Abs(requestedScaledUnits), currency)
				: null,
			subject ?? string.Empty);
	}
}
