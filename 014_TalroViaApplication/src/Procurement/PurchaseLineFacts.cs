using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The facts for one product line on a purchase order — what is on hand, what is on order, and
/// what we last paid / last saw.
/// </summary>
public sealed record PurchaseLineFacts(
    Guid ProductUid,
    Quantity OnHand,
    Quantity OnOrder,
    Money? LastCost,
    Money? PreviousCost,
    AgreedCost? Agreed = null,
    string SupplierCode = "",
    bool IsLinked = false,
    bool IsPreferred = false)
{
    /// <summary>The cost proposed for this line today, from the agreed cost and the last cost paid.</summary>
    public Money? SuggestedCost => PurchaseCostDefault.Suggested(Agreed, LastCost);
}
