namespace TalroVia.Application.Inventory;

/// <summary>
/// The product-facing counterpart to the Account-facing display queries:
/// the inventory report's <c>ProductLabel</c>, which replaced rendering
/// the counterparty Uid verbatim as a product name — the report's own
/// self-contradiction, "Stock by product — by what name?".
///
/// Kept <i>beside</i> <see cref="IAccountNameQuery"/>, not folded into it, for
/// this reason: a folding would rescue none of the three
/// implementations and would force the six display queries' fixtures to grow a
/// dimension they have no reason to own. An empty name is not an error — a
/// product renamed but not yet re-read is still renderable product context,
/// and the name belongs to the product master, not to the stock movement it
/// rode in on.
/// </summary>
public interface IProductNameQuery
{
    /// <summary>
    /// The product's current name, or <see cref="string.Empty"/> when the
    /// product is unknown (fail-soft — the report still renders its Uid
    /// provenance beside it).
    /// </summary>
    string NameOf(Guid productUid);

    /// <summary>
    /// The product's category and that category's display name
    /// — the report's CATEGORY column, and the divider a by-category
    /// group prints above its section, sharing one key so its totals
    /// reconcile against the by-product view. The name is
    /// empty when the category was deleted or renamed away by backup replay,
    /// because RESTRICT blocks deletion only in this
    /// database, never in an imported one.
    /// </summary>
    (Guid? CategoryUid, string CategoryName) CategoryOf(Guid productUid);

    /// <summary>
    /// The products with a tracked stock position at the location — a count's
    /// starting set under scope <c>CountScope.Location</c>. Counted lines are
    /// NOT part of it: <c>ApplyCountAsync</c> found them by walking the set
    /// this returns and <c>SelectMany</c>ing each product's positions, so a
    /// count line can only ever point at a product that appears here. Kept
    /// deliberately different from "counted lines read back" — a count that
    /// listed what it counted would be a count that grades its own arithmetic.
    /// </summary>
    IReadOnlyList<Guid> StockedAt(Guid locationUid);

    /// <summary>
    /// Every product uid in scope — the "what SHOULD be there" side of the
    /// expected-vs-counted diff.
    /// Scope <c>StockedAt</c> is the products with a position at the location;
    /// scope <c>AllProducts</c> is every product known to this database,
    /// position-holding or not, because an in-scope product that was counted
    /// ZERO is a genuine line and must not vanish from the diff.
    /// </summary>
    IReadOnlyList<Guid> InScope(CountScope scope, Guid locationUid);

    /// <summary>
    /// The products stocked at the location — the pickable set a location view
    /// offers; the same set as
    /// <see cref="StockedAt"/>.
    /// </summary>
    IReadOnlyList<Guid> InStockAt(Guid locationUid) => StockedAt(locationUid);
}
