namespace TalroVia.Domain.Catalog;

/// <summary>
/// One category-ladder expiry rung: the four design-flat "value kind" attributes a
/// <c>v_category</c> carries, folded into one value as <c>Category.Expiry</c> so the inheritance
/// that consumes them is trivial (PO signal 12.05.2026). <c>null</c> on a
/// <see cref="Category"/> is the same "not overriding" as every field being <c>null</c> here.
/// </summary>
/// <remarks>
/// <para><b>Total inheritance, not three-state.</b> The four-level ladder is product → root
/// category → parent category → tenant policy; a category that says nothing for a field simply
/// lets the rung above hold the value (<see cref="EffectiveExpiryDefaults.Resolve"/>) — rejected
/// alternative: a separate assignment-exists "tracked" state, which would need a re-derivation
/// rule whenever the last variant leaves.</para>
/// <para><b>Inheritance is all-or-nothing per rung, once tracked</b> (pinned
/// usage mistake): when the resolved <see cref="ExpiryTracked"/> is <c>true</c>, every
/// <c>null</c> sibling below it is <c>0</c> override-nothing
/// (<see cref="EffectiveExpiryDefaults.Resolve"/>) — partial inheritance (tracked from the
/// product, return days from the store) produced a meaningless merge, and a product did not
/// know the tracked default shape. (The <c>value_category_expiry_track_days &lt;= 0</c>
/// disable-tracking sentinel is deferred — no writer; tracked as an open question.)</para>
/// <para><b>Sentinel conventions preserved, at the record boundary:</b>
/// <list type="bullet">
/// <item><c>ReturnDays</c>/<c>DiscountDays</c>: a non-positive tenant value means
/// <i>disabled</i> (never <i>expire on the day</i> — the SQL <c>&gt; 0</c> guards at
/// <c>v1.0.30__product.sql:399-400,537-538</c>), so a stored <c>0</c>
/// INHERITS rather than overriding (the architect's boundary rule:
/// record <c>null</c> or non-positive ⇒ inherit). The ladder's compared integer lives in
/// <see cref="EffectiveExpiryDefaults"/> and NEVER decides disabled-ness.</item>
/// <item><c>OnExpiry Hold = null</c>: the product column <c>value_product_expiry_action</c>
/// is <b>nullable</b> — <c>NULL</c> (pre-existing or set by <c>EnsureBatchForItem</c>) means
/// the base expired-stock default, which for still-expiry flows is
/// <see cref="ExpiryAction.Hold"/>; the expired adopt path records <c>Discard</c> and
/// disables tracking (the flag-NULL lesson). <c>Hold</c> therefore RESOLVES to
/// <c>null</c> (inherit — and a weaker sibling below never overrides up), never writes
/// <c>0</c>.</item>
/// </list></para>
/// </remarks>
/// <param name="ExpiryTracked">Design field 3 (<c>value_category_expiry_tracked</c>) —
/// inheritable boolean; its resolve is compare-disjunction (any rung's <c>true</c> ⇒ resolved
/// <c>true</c>) and, once <c>true</c>, all-or-nothing (see above).</param>
/// <param name="BatchTracked">Design field 1 (<c>value_category_batch_tracked</c>).</param>
/// <param name="ReturnDays">Design field 4: days before expiry the 2nd-stage prompt opens when
/// no per-action window is set; a non-positive tenant value = disabled.</param>
/// <param name="DiscountDays">Design field 5: days before expiry the 3rd-stage prompt opens
/// when no per-action window is set; a non-positive tenant value = disabled.</param>
/// <param name="OnExpiry">Design field 8: the nullable base action at expiry
/// (<see cref="ExpiryAction.Hold"/> inherits — see class remarks).</param>
public sealed record CategoryExpiryDefaults(
    bool ExpiryTracked = false,
    bool BatchTracked = false,
    int? ReturnDays = null,
    int? DiscountDays = null,
    ExpiryAction? OnExpiry = null)
{
    /// <summary><c>true</c> when any field carries an override / non-default value — the
    /// "does this rung say anything" test; a <c>null</c> action inherits, so it says nothing here.</summary>
    public bool HasOpinion =>
        ExpiryTracked || BatchTracked || ReturnDays is not null || DiscountDays is not null
        || OnExpiry is not null;

    /// <summary>The all-inherit / nothing-to-say rung — every field default.</summary>
    public static readonly CategoryExpiryDefaults None = new();
}
