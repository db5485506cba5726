using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// A snapshot of a bulk-edit session in whatever state it had reached, written down so
/// a restart does not erase the operator's unsaved work.
///
/// Note the shape: it stores <i>rows and their after-values</i>, not the spreadsheet's
/// in-memory state.
/// </summary>
/// <param name="SavedAt">When it was last written, for the restore prompt.</param>
/// <param name="LocationUid">The location in play. A draft for another location is stale.</param>
/// <param name="SourceSummary">How the rows came to be there, for the restore prompt's wording.</param>
/// <param name="ProductUids">The working set, in row order.</param>
/// <param name="Changes">One entry per (product, attribute) the operator changed.</param>
/// <param name="Stock">Stock corrections, separate because they are not a shelf price.</param>
/// <param name="SaveKey">
/// The idempotency key the in-flight save went out under, or null when no save
/// had been attempted. Kept so a crash between the save and the draft being cleared replays
/// as one document rather than two.
/// </param>
/// <param name="LockKey">
/// The registry key under which the unsaved draft was registered, or null when there is none.
/// </param>
/// <param name="LockTitle">
/// The draft's display title for the registry entry. Null beside a null <see cref="LockKey"/>.
/// </param>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditDraft(
    DateTimeOffset SavedAt,
    Guid LocationUid,
    string SourceSummary,
    IReadOnlyList<Guid> ProductUids,
    IReadOnlyList<BulkEditDraftChange> Changes,
    IReadOnlyList<BulkEditDraftStock> Stock,
    Guid? SaveKey = null,
    string? LockKey = null,
    string? LockTitle = null)
{
    /// <summary>
    /// Counts stock corrections beside attribute changes, so a draft with only a stock edit still
    /// reports one change. Two price edits and one stock correction give three.
    /// </summary>
    public int ChangeCount => Changes.Count + Stock.Count;
}
