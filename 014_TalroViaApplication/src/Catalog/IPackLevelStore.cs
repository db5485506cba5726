using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>The pack levels products are bought and sold in above their own unit.</summary>
public interface IPackLevelStore
{
    /// <summary>The pack level with the uid, archived or not, null when there is none.</summary>
    PackLevel? Find(Guid packUid);

    /// <summary>The product's pack levels, archived ones only when <paramref name="includeArchived"/>.</summary>
    IReadOnlyList<PackLevel> ForProduct(Guid productUid, bool includeArchived = false);

    /// <summary>The live pack levels of each product that has any.</summary>
    IReadOnlyDictionary<Guid, IReadOnlyList<PackLevel>> ForProducts(IReadOnlyCollection<Guid> productUids);

    /// <summary>Writes the levels together, adding new ones and overwriting those already stored.</summary>
    void Save(IReadOnlyList<PackLevel> levels);

    /// <summary>True when a document line (sale, return, receipt, order, bill, a held or kept basket) holds the product in this pack.</summary>
    bool IsUsedByDocument(Guid productUid, string unitCode, long rootFactor);
}
