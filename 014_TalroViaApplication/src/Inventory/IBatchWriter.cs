using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>How a posted receipt brings a batch onto the shelf — the document understands the product and its batches; this layer never does.</summary>
[EditionFeature(Feature.MedicineBatch)]
public interface IBatchWriter : IBatchStore
{
    /// <summary>
    /// Adds a new batch; check the number with FindByNumber first, because a duplicate number is
    /// refused as NumberTaken.
    /// </summary>
    void Add(Batch batch);
    /// <summary>
    /// Saves changes to an existing batch.
    /// </summary>
    void Update(Batch batch);
}
