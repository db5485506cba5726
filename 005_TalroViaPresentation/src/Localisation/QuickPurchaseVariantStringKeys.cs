using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every string the quick-add-to-purchase VARIANT DIALOG shows — its single
/// definition (a visible string is never a literal scattered at its use).
/// The class carries the supplier edition's gate.
/// </summary>
[EditionFeature(Feature.PurchasesVendorPayments)]
public static class QuickPurchaseVariantStringKeys
{
    /// <summary>Dialog title.</summary>
    public static readonly ResourceKey Title = ResourceKey.For("purchases.quick.variants.title");

    /// <summary>Primary commit button: the action is adding to a purchase.</summary>
    public static readonly ResourceKey Add = ResourceKey.For("purchases.quick.variants.add");

    /// <summary>
    /// The dialog's dismiss button.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("purchases.quick.variants.cancel");

    /// <summary>
    /// Default vs bought callout (1-unit form).
    /// </summary>
    public static readonly ResourceKey Hint = ResourceKey.For("purchases.quick.variants.hint");

    /// <summary>
    /// Callout, N-unit form.
    /// </summary>
    public static readonly ResourceKey HintMany = ResourceKey.For("purchases.quick.variants.hint_many");

    /// <summary>Variant-table cost-seed column header.</summary>
    public static readonly ResourceKey LastCost = ResourceKey.For("purchases.quick.variants.last_cost");
}
