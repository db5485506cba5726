/*
 * Holds the resource keys for the register's other-item drawer as static read-only fields, each
 * made once by ResourceKey.For from a string under sales.other_item. Most refusal keys sit under
 * sales.other_item.refusal. ProductSaved sits directly under sales.other_item, and the two line
 * keys sit under sales.other_item.line.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>The register's "+ Other item" bottom drawer's keys.</summary>
public static class SalesOtherItemStringKeys
{
    public static readonly ResourceKey Title = ResourceKey.For("sales.other_item.title");
    public static readonly ResourceKey Lead = ResourceKey.For("sales.other_item.lead");
    public static readonly ResourceKey NameLabel = ResourceKey.For("sales.other_item.name.label");
    public static readonly ResourceKey NamePlaceholder = ResourceKey.For("sales.other_item.name.placeholder");
    public static readonly ResourceKey PriceLabel = ResourceKey.For("sales.other_item.price.label");
    public static readonly ResourceKey QuantityLabel = ResourceKey.For("sales.other_item.quantity.label");
    public static readonly ResourceKey CreateLabel = ResourceKey.For("sales.other_item.create.label");
    public static readonly ResourceKey CreateHint = ResourceKey.For("sales.other_item.create.hint");
    public static readonly ResourceKey Cancel = ResourceKey.For("sales.other_item.cancel");
    public static readonly ResourceKey Add = ResourceKey.For("sales.other_item.add");
    /// <summary>
    /// The field names and refusal segments differ: NameRequired carries refusal.name,
    /// PriceNotPositive carries refusal.price and QuantityNotPositive carries refusal.quantity.
    /// </summary>
    public static readonly ResourceKey NameRequired = ResourceKey.For("sales.other_item.refusal.name");
    public static readonly ResourceKey PriceNotPositive = ResourceKey.For("sales.other_item.refusal.price");
    public static readonly ResourceKey QuantityNotPositive = ResourceKey.For("sales.other_item.refusal.quantity");
    public static readonly ResourceKey NotOffered = ResourceKey.For("sales.other_item.refusal.not_offered");
    public static readonly ResourceKey PermissionRefused = ResourceKey.For("sales.other_item.refusal.permission");
    public static readonly ResourceKey CartDeclined = ResourceKey.For("sales.other_item.refusal.cart");
    public static readonly ResourceKey Failed = ResourceKey.For("sales.other_item.refusal.failed");
    /// <summary>
    /// The product refusal keys end in product_permission, product_unit, product_failed and
    /// product_saved, the last of these belonging to ProductSavedNotAdded.
    /// </summary>
    public static readonly ResourceKey ProductPermission = ResourceKey.For("sales.other_item.refusal.product_permission");
    public static readonly ResourceKey ProductUnit = ResourceKey.For("sales.other_item.refusal.product_unit");
    public static readonly ResourceKey ProductFailed = ResourceKey.For("sales.other_item.refusal.product_failed");
    /// <summary>
    /// ProductSavedNotAdded and ProductSaved both end in product_saved and are told apart only by
    /// the refusal segment before it; removing that segment from this string would make the two
    /// keys identical.
    /// </summary>
    public static readonly ResourceKey ProductSavedNotAdded = ResourceKey.For("sales.other_item.refusal.product_saved");
    public static readonly ResourceKey ProductSaved = ResourceKey.For("sales.other_item.product_saved");
    /// <summary>
    /// LineChip and LineNote nest under sales.other_item.line rather than under refusal.
    /// </summary>
    public static readonly ResourceKey LineChip = ResourceKey.For("sales.other_item.line.chip");
    public static readonly ResourceKey LineNote = ResourceKey.For("sales.other_item.line.note");
}
