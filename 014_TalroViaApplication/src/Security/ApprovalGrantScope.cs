using System.Diagnostics.CodeAnalysis;

namespace TalroVia.Application.Security;

/// <summary>
/// What a granted approval applies to, within a cart. A grant for one line is not a licence to spend twenty — the refusal this exists
/// for is void-every-line, then finalise a sale that was supposed to cost money.
/// </summary>
public readonly record struct ApprovalGrantScope
{
    /// <summary>
    /// The cart the grant was issued for. A cart's approvals live only as long as the cart.
    /// </summary>
    public Guid Cart { get; init; }

    /// <summary>
    /// Which part of the cart, where the operation has one. Canonical text, because a tuple or a record can forget what makes two equal and the
    /// grant store keys on it. Built through <see cref="Line(Guid, long)"/> and <see cref="Bill(Guid)"/>.
    /// </summary>
    public string Item { get; init; }

    /// <summary>
    /// Item is stored as given; only the Line and Bill factories guarantee the canonical text that
    /// grant keys compare on, so any other spelling of the same target will not match an existing
    /// grant.
    /// </summary>
    public ApprovalGrantScope(Guid Cart, string Item)
    {
        this.Cart = Cart;
        this.Item = Item;
    }

    /// <summary>The approval covers one line. Two lines approved one at a time are two grants.</summary>
    public static ApprovalGrantScope Line(Guid cart, long lineId) => new(cart, FormattableString.Invariant($"line:{lineId}"));

    /// <summary>The approval covers the invoice as a whole.</summary>
    public static ApprovalGrantScope Bill(Guid cart) => new(cart, "bill");

    /// <summary>
    /// Parameter names match the property names so positional patterns read the same as
    /// construction, for example var (cart, item) = scope.
    /// </summary>
    public void Deconstruct(out Guid Cart, out string Item)
    {
        Cart = this.Cart;
        Item = this.Item;
    }
}
