/*
 * Holds the sale cart's resource keys as static fields, all under the sales.cart prefix: two
 * cart-wide messages, then the keys a single cart line uses.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The sale cart's own words.
/// </summary>
public static class CartStringKeys
{
    public static readonly ResourceKey StockShort = ResourceKey.For("sales.cart.stock_short");
    public static readonly ResourceKey SaveFailed = ResourceKey.For("sales.cart.save_failed");

    // A cart line's actions and marks.
    public static readonly ResourceKey LineIncrease = ResourceKey.For("sales.cart.line.increase");
    public static readonly ResourceKey LineDecrease = ResourceKey.For("sales.cart.line.decrease");
    public static readonly ResourceKey LineRemove = ResourceKey.For("sales.cart.line.remove");
    /// <summary>
    /// A provisional line has two keys, the mark itself and a separate provisional_label key, so
    /// each can be worded on its own.
    /// </summary>
    public static readonly ResourceKey LineProvisional = ResourceKey.For("sales.cart.line.provisional");
    public static readonly ResourceKey LineProvisionalLabel = ResourceKey.For("sales.cart.line.provisional_label");
    public static readonly ResourceKey LineJustChanged = ResourceKey.For("sales.cart.line.just_changed");
}
