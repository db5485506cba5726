/*
 * Reads bulk editing data, either as whole edit sets for given products or as one product's lots
 * at one location.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

[EditionFeature(Feature.BulkProductEditing)]
public interface IBulkEditSetQuery
{
    /// <summary>
    /// The location is optional here, but LotsOf requires one.
    /// </summary>
    BulkEditSet Load(IReadOnlyList<Guid> productUids, Guid? locationUid);

    IReadOnlyList<BulkEditLot> LotsOf(Guid productUid, Guid locationUid);
    /// <summary>
    /// By default this just forwards to Load, so implementers need only supply Load.
    /// </summary>
    BulkEditSet LoadRows(IReadOnlyList<Guid> productUids, Guid? locationUid)
        => Load(productUids, locationUid);
}
