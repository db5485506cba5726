using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Sales;

/// <summary>
/// Reads a sale's warranties for the sale drill-in, which carries them through its own <see cref="ISaleHistoryStore.Detail"/>.
/// </summary>
public interface ISaleWarrantyReader
{
    /// <param name="saleUid">The committed sale whose warranty rows to read.</param>
    /// <returns>One entry per line the sale recorded a warranty on, in line order.</returns>
    IReadOnlyDictionary<int, SoldWarranty> ForSale(Guid saleUid);
}
