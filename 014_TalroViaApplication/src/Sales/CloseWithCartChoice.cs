using TalroVia.Domain.Payments;

namespace TalroVia.Application.Sales;

/// <summary>What to do with an unfinished sale when its till session closes.</summary>
/// <remarks>
/// Phrased as what happens to the cart, not as the operation's name - "Close the till and
/// discard the cart?" reads as a destructive act the cashier never asked for; the cart is what
/// is at stake and ending it is a side effect.
/// </remarks>
public enum CloseWithCartChoice
{
    /// <summary>Set the sale aside and close. Recovery re-opens it, possibly on another branch.</summary>
    Hold = 0,

    /// <summary>Close and end the working sale. The finished ones and the drawer are untouched.</summary>
    Discard = 1,

    /// <summary>Do nothing and stay carrying the cart. Always offered; the safe answer.</summary>
    Cancel = 2,
}
