namespace TalroVia.Application.Inventory;

/// <summary>
/// What a count is of — written once when a count is opened, and constant for its life: adding a line later means
/// editing the scope, never widening it in place.
/// </summary>
public enum CountScopeKind
{
    /// <summary>
    /// Everything held at one location.
    /// </summary>
    Location = 1,

    /// <summary>An explicit set of products, chosen one by one.</summary>
    Products = 2,

    /// <summary>
    /// Products in one category.
    /// </summary>
    Category = 3,
    /// <summary>
    /// Products of one brand.
    /// </summary>
    Brand = 4,
    /// <summary>
    /// Products from one supplier.
    /// </summary>
    Supplier = 5,

    /// <summary>Everything this shop tracks separately.</summary>
    Full = 6
}
