namespace TalroVia.Application.Sales;

/// <summary>
/// The write half of the cart as this assembly sees it: turning a resolved product into a
/// line the cart holds.
///
/// Split out of <see cref="ISalesCart"/> so the clerk assembly mocks only this.
/// </summary>
public interface ICartLineEntry
{
    /// <summary>
    /// Put a candidate on the cart as a new line, or, when the product is already on a line
    /// carrying the same unit, same price and same allowance, add its quantity to that line.
    ///
    /// Totals and never null. <see cref="CartEntryVerdict.RefusedFinalised"/> is what this
    /// returns once a payment has resolved against the cart, inside the method rather than
    /// only in the realtime host - that is the whole reason it lives here now.
    /// </summary>
    CartEntryResult AddLine(CartEntryRequest request);
}
