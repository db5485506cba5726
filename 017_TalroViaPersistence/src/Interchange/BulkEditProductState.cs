using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;

namespace TalroVia.Persistence.Interchange;

/// <summary>
/// Before-images for applying a bulk-edit sheet. <see cref="Links"/> are ALL
/// non-archived links, not only preferred ones: the carrier has no lifecycle
/// sign, so an archived link and an active preferred one share the same
/// column-absent meaning and must be told apart here for undo to find its way
/// back to archived.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
internal sealed record BulkEditProductState(
    Product Product,
    bool HasOptions,
    (long Minimum, long ReorderPoint, long Quantity)? Levels,
    IReadOnlyList<ProductSupplier> Links,
    AgreedCost Agreed,
    IReadOnlyList<PackLevel>? Packs = null)
{
    /// <summary>The signed link used for the carrier's supplier code.</summary>
    internal ProductSupplier? Preferred => Links.FirstOrDefault(link => link.IsPreferred && !link.IsArchived);
}
