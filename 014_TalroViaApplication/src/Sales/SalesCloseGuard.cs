using System;

namespace TalroVia.Application.Sales;

/// <summary>
/// The cart-loss guard's <b>pure decision</b>
/// (companion to the hold-nav guard). Kept here (KB
/// carve-out, like <see cref="SalesEntryPolicy"/>) so it is unit-testable without the
/// Avalonia UI; the view keeps only the irreducible confirm-dialog wiring.
///
/// <para>
/// <b>Default is Hold, and never Discard.</b> On close-with-cart
/// the safe default — the operator hits Return / Escape — is <b>not</b> the value that
/// irreversibly destroys everything they rung up. The red button may exist, but it cannot
/// be the default you get by lifting a finger.
/// </para>
///
/// <para>
/// <b>Holding is the recovery.</b> "Hold this cart" is not a destructive act — it
/// says exactly what Hold does: the sale lands on the held-carts rail where
/// any cashier, this session or the next, presses Resume and continues.
/// </para>
/// </summary>
public static class SalesCloseGuard
{
    /// <summary>The default choice — what a bare Return / Escape does. See the class doc for why this is never <c>Discard</c>.</summary>
    public static CloseWithCartChoice Default => CloseWithCartChoice.Hold;

    /// <summary>
    /// An empty cart closes without asking; a non-empty one always prompts, pre-selecting
    /// <see cref="Default"/>. Empty means <see cref="ISalesCart.IsEmpty"/> (Lines + ChargeAmounts).
    /// </summary>
    public static CloseWithCartAction Decide(ISalesCart cart)
    {
        // A null cart throws instead of closing, so a missing cart is never read as an empty one
        // and never skips the prompt.
        ArgumentNullException.ThrowIfNull(cart);
        // Emptiness is the cart's own IsEmpty, so a cart with only charges and no lines still
        // prompts.
        return cart.IsEmpty ? CloseWithCartAction.CloseImmediately : CloseWithCartAction.Prompt;
    }
}
