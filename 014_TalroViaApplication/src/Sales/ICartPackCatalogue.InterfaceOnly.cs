using TalroVia.Core.Products;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Sales;

/// <summary>
/// Read-only access to packing for cart lines.
/// </summary>
public interface ICartPackCatalogue
{
    /// <summary>
    /// Auto-selected packing tiers for the given products (and their related pack levels and
    /// pack lines). Totals across all uids; call in chunks and merge if a sale has many lines.
    /// </summary>
    IReadOnlyDictionary<Guid, CartPackProduct> FindMany(
        IReadOnlyCollection<Guid> productUids);
}
