namespace TalroVia.Application.Sales;

/// <summary>Late-bound <see cref="ICartLineEntry"/> for the POS screen: its toolbar surfaces are
/// wired at construction but handle sales owned by whichever screen is current. Holds the current
/// screen's cart while it is attached; unattached, an add refuses
/// (<see cref="CartEntryVerdict.Unavailable"/>).</summary>
public sealed class CurrentCartLineEntry : ICartLineEntry
{
    /// <summary>
    /// Null while no screen is attached; AddLine then answers Unavailable with -1 instead of
    /// throwing.
    /// </summary>
    ICartLineEntry? target;

    /// <summary>True while a sales screen is attached.</summary>
    public bool HasCart => target is not null;

    /// <summary>Points adds at a screen's cart — on becoming the current sales view.</summary>
    /// <param name="cart">The screen's cart.</param>
    public void Attach(ICartLineEntry cart)
    {
        ArgumentNullException.ThrowIfNull(cart);
        // A later Attach replaces the earlier cart without a Detach, so the most recently attached
        // screen receives the adds.
        target = cart;
    }

    /// <summary>Releases the attached cart — on losing the current sales view.</summary>
    public void Detach() => target = null;

    /// <inheritdoc />
    public CartEntryResult AddLine(CartEntryRequest request) =>
        target?.AddLine(request) ?? new CartEntryResult(CartEntryVerdict.Unavailable, -1);
}
