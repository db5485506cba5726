using TalroVia.Application.Security;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The catalog's browse projections.
///
/// <para>
/// The cost field is GATED, not omitted. The projection's static shape —
/// which columns exist at all — is fixed at construction (the type's whole
/// point), so omission would make its output a function of the viewer and
/// destroy the one guarantee <see cref="PermittedProjection{TEntity}"/>
/// exists to give. The column is always present; its VALUE is a typed
/// masked marker for a viewer without <see cref="Permissions.ProductViewCost"/>
/// ("the UI shows a masked placeholder") and the real figure otherwise.
/// </para>
/// </summary>
public static class CatalogProjections
{
    /// <summary>The cost column's name, for consumers that address it by name.</summary>
    public const string CostField = "cost_price_e4";

    /// <summary>
    /// The markup BASIS POINTS' column name — gated beside the cost, because
    /// markup exists only to price the cost: naming the percentage reveals
    /// the cost (a cashier who cannot read 25% multiplies nothing), so it is
    /// sensitive under the same key rather than shown to everyone.
    /// </summary>
    public const string MarkupField = "markup_bp";

    /// <summary>
    /// The legal floor's column name — the OPERATOR's minimum, a margin
    /// figure exactly like cost (it reveals what never leaves the till), so
    /// it is gated under the same key. Null when the legal minimum governs —
    /// itself a gated read: the derived floor needs the price catalog and the
    /// tax package the projection does not carry, and a projection that
    /// cannot tell a price list to answer is exactly the dependency it exists
    /// to avoid.
    /// </summary>
    public const string MinSellingPriceField = "min_selling_price_e4";

    /// <summary>The browse projection for a catalog row reader.</summary>
    public static PermittedProjection<Product> ForProduct(IPermissionSet permissions)
    {
        // A null permission set is refused here rather than read as "no permissions", which would
        // mask the gated columns without any error.
        ArgumentNullException.ThrowIfNull(permissions);

        // Every field is listed once for all viewers; the three cost-keyed fields keep their
        // column and only their value is masked, so the output shape never depends on who asks.
        return new PermittedProjection<Product>(
            [
                new DataField<Product>("uid", null, static product => product.Uid),
                new DataField<Product>("name", null, static product => product.Name),
                new DataField<Product>("sku", null, static product => product.Sku),
                new DataField<Product>("unit_code", null, static product => product.UnitCode),
                new DataField<Product>(
                    "retail_price_e4",
                    null,
                    static product => product.RetailPrice?.ScaledUnits),
                new DataField<Product>(
                    "state",
                    null,
                    static product => (int)product.State),

                // Gated, present for every viewer (see the type summary).
                new DataField<Product>(
                    CostField,
                    Permissions.ProductViewCost,
                    static product => product.CostPrice?.ScaledUnits),
                new DataField<Product>(
                    MarkupField,
                    Permissions.ProductViewCost,
                    static product => product.MarkupBasisPoints),
                new DataField<Product>(
                    MinSellingPriceField,
                    Permissions.ProductViewCost,
                    static product => product.MinSellingPrice?.ScaledUnits),
            ],
            permissions);
    }
}
