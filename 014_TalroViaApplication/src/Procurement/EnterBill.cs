using System.Collections.Generic;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>Enter a supplier bill against one or more receipts.</summary>
/// <param name="ClientKey">
/// The client's own reference for the request. The bill number the store shows on screen is not
/// that reference; it is assigned below from the document sequence. (<c>ClientKey</c> is kept as
/// the parameter name so the caller's <c>enterBill(clientKey = …)</c> keeps compiling unchanged.)
/// </param>
/// <param name="AmountPaid">
/// The amount the supplier was paid on the spot. Zero, or omitted, means the bill stays unpaid.
/// Greater than zero must name the account it was paid from. A part payment is fine.
/// </param>
/// <param name="PaymentMethodName">Carries through to the raising bill payment for reporting.</param>
/// <param name="AccountUid">
/// The account that paid the supplier. Required when <c>AmountPaid</c> is positive and
/// <c>PaidFromCashDrawer</c> is false.
/// </param>
/// <param name="PaidFromCashDrawer">
/// True when the payment left from the counter drawer. Only valid for an account whose
/// <c>IsCashDrawerLike</c> is true; for any other account it is rejected.
/// </param>
/// <param name="AllowOverdraft">
/// The opt-in the supervisor passes after the store confirms an overdraft. When false and the
/// payment would take the account below its floor, the account refuses and the whole bill is
/// undone. Has no effect on a drawer payment, which is refused whenever it would drive the drawer
/// negative, floor or not.
/// </param>
[EditionFeature(Feature.Procurement)]
public sealed record EnterBill(
	System.Guid ClientKey,
	System.Guid SupplierUid,
	IReadOnlyList<System.Guid> ReceiptUids,
	string SupplierBillNumber,
	System.DateOnly BillDate,
	IReadOnlyList<BillLinePrice> Prices,
	string Note,
	Money? AmountPaid = null,
	string PaymentMethodName = "",
	System.Guid? AccountUid = null,
	bool PaidFromCashDrawer = false,
	bool AllowOverdraft = false)
{
	/// <summary>What the host records in the bill's own audit trail. See <c>SaveVendor.AuditWithin</c>.</summary>
	public System.Func<EnterBillOutcome, IReadOnlyList<AuditEvent>>? AuditWithin { get; init; }
}
