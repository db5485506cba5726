using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Interchange;

/// <summary>
/// Input for the bulk edit rule check: the requested <c>Changes</c>, the
/// stored product state per change Uid, the <c>LocationUid</c> the run
/// writes to, and whether the run is an undo (<c>IsUndo</c>).
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
public sealed record BulkEditRuleInput(
    IReadOnlyList<BulkEditChange> Changes,
    IReadOnlyDictionary<Guid, BulkEditStoredProduct> Stored,
    Guid LocationUid,
    bool IsUndo = false);
