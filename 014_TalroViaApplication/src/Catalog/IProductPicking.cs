namespace TalroVia.Application.Catalog;

/// <summary>
/// Finds products for a picker — a purchase order, a stock count, a transfer, a report filter — through
/// the product search, within a scope the picker sets.
/// </summary>
public interface IProductPicking
{
    /// <summary>The products the typed text finds within the scope.</summary>
    Task<ProductPickResult> SearchAsync(string text, ProductPickScope scope, CancellationToken cancellationToken = default);
}
