using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The store a build with no replenishment account has to hold.
/// </summary>
/// <remarks>
/// Reading through it reports nothing active, so nothing can ever recommend a purchase; writing
/// through it is refused rather than discarded, so a caller that believes it has stored levels is
/// told instead of believing a pane that will not retain them. A store that answers every read from
/// memory and forgets every write would do the second and look like the first.
/// </remarks>
public sealed class NullReplenishmentStore : IReplenishmentStore
{
    /// <inheritdoc/>
    public ReplenishmentLevels? Find(Guid productUid, Guid locationUid, Unit baseUnit) => null;

    /// <inheritdoc/>
    public IReadOnlyDictionary<Guid, ReplenishmentLevels> FindMany(
        IReadOnlyList<ProductBaseUnit> products, Guid locationUid)
        => new Dictionary<Guid, ReplenishmentLevels>();

    /// <inheritdoc/>
    public IReadOnlyList<Guid> ProductsWithLevelsAt(Guid locationUid) => Array.Empty<Guid>();

    /// <inheritdoc/>
    public void Save(ReplenishmentLevels levels)
        => throw new InvalidOperationException("This edition does not hold reorder levels.");
}
