using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Reads batches; IBatchWriter adds the methods that write.
/// </summary>
public interface IBatchStore
{
    /// <summary>
    /// Returns null when no batch has that uid.
    /// </summary>
    Batch? Find(Guid uid);

    /// <summary>Case- and space-blind, and not archived-filtered — kept as its own method rather than a `query.Name` filter, so this one reason cannot possibly drift onto a code path that listed differently.</summary>
    Batch? FindByNumber(Guid productUid, string batchNo);

    /// <summary>
    /// Lists the batches that match the query.
    /// </summary>
    IReadOnlyList<Batch> List(BatchQuery query);
}
