namespace TalroVia.Application.Procurement;

/// <summary>
/// The bill-lines a return may be priced against, read by the supplier's database — never by the
/// product's. Adds nothing: the figures come from the bill.
/// </summary>
public interface IPurchaseReturnStore
{
    /// <summary>
    /// The bill on the supplier's ledger, or <see langword="null"/> when this company holds no such bill —
    /// the bill was settled as lots and never entered here, so there is no price to return it at. The screen
    /// says so rather than offering a figure it cannot stand behind.
    /// </summary>
    ReturnableBill? ReturnableFor(Guid billUid);
}
