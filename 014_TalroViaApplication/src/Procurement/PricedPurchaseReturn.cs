using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>The result of pricing a draft purchase return against the supplier's bill — the verdict
/// (<see cref="PurchaseReturnVerdict.Recorded"/> or the first violation), the per-line reversal plan, the
/// totals, and — on a quantity refusal — the caller's remaining returnable.</summary>
public readonly record struct PricedPurchaseReturn(
	PurchaseReturnVerdict Verdict,
	IReadOnlyList<PurchaseReturnLine> Lines,
	PurchaseReturnTotals Totals,
	Quantity Returnable = default)
{
	/// <summary>Whether the return is priced into a commit.</summary>
	public bool Applied => Verdict is PurchaseReturnVerdict.Recorded;
}
