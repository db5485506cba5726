namespace TalroVia.Application.Procurement;

/// <summary>
/// A supplier's relevance to a product: the date the supplier was last bought from (nil when
/// never bought from) and the names of the products they sell. `Sells` reads the same names,
/// never null.
/// </summary>
public readonly record struct SupplierActivity(
    DateTimeOffset? LastBoughtAtUtc,
    IReadOnlyList<string> Products)
{
    /// <summary>
    /// A default struct leaves Products null, and Sells turns that into an empty list so callers
    /// can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<string> Sells => Products ?? Array.Empty<string>();
}
