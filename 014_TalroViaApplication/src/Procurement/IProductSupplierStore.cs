using TalroVia.Core.Editions;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// A least-privilege view of the link store, narrowed to what the supplier section reads. Like every
/// other aggregate this section composes, the narrowing is so a section that only shows and links
/// cannot reach <c>Revise</c>, which is the one operation that adds a cost a nobody paid.
/// </summary>
[EditionFeature(Feature.SupplierManagement)]
public interface IProductSupplierStore
{
    /// <summary>Current revision only, preferred one first.</summary>
    IReadOnlyList<ProductSupplier> ForProduct(Guid productUid, bool includeArchived);

    /// <summary>Which supplier comes first for each product. Products with no link are absent.</summary>
    IReadOnlyDictionary<Guid, Guid> PreferredFor(IEnumerable<Guid> productUids);

    /// <summary>The rate in force before a revision of each named link - absent for a link's first cost.</summary>
    IReadOnlyDictionary<Guid, AgreedCost> CurrentAgreed(IEnumerable<Guid> linkUids);

    /// <summary>
    /// The product a supplier already sells under this code, when there is one other than the product
    /// named to keep. A supplier's code shares the barcode's deliberately duplicate-friendly shape, so
    /// the index is not what refuses it - saving two products of one supplier into the same code would
    /// leave the supplier no way to know those goods are theirs.
    /// </summary>
    Guid? CodeHeldByAnother(Guid supplierUid, string code, Guid exceptProductUid);

    /// <summary>Applies a write already revalidated against current history.</summary>
    bool Apply(ProductSupplierWrite write);
}
