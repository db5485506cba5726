using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>Reads the shop's existing products for the bulk create sheet.</summary>
[EditionFeature(Feature.JsonImportExport)]
public interface IBulkCreateShopProducts
{
    /// <summary>
    /// withStock asks for stock figures too. Leave it false when only names and codes are needed.
    /// </summary>
    IReadOnlyList<BulkCreateExistingProduct> Read(IReadOnlyList<Guid> uids, bool withStock);
}
