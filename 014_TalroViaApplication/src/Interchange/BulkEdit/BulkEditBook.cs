using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// The permanent account of one bulk grid save, with everything a screen
/// needs to print it and to take it back.
/// </summary>
/// <param name="Uid">The save's identifier, stable and never reused.</param>
/// <param name="MadeAt">The moment of the save, UTC.</param>
/// <param name="MadeBy">The name of the person who saved.</param>
/// <param name="ChangeCount">The number of cells the save changed.</param>
/// <param name="ProductCount">The number of distinct products in the save.</param>
/// <param name="SourceSummary">What the save was, as the screen words it,
/// e.g. a file name.</param>
/// <param name="AdjustmentNumbers">The adjustment numbers the save wrote, in
/// order, empty when the save held no piece changes.</param>
/// <param name="UndoUntil">The last moment at which this save may still be
/// undone, fixed when the save is made and never moved.</param>
/// <param name="UndoneAt">When the save was undone, absent while it stands.</param>
/// <param name="UndoneBy">The name of the person who undid it, absent while
/// it stands.</param>
/// <param name="Undoes">The save this one undoes, absent for an ordinary
/// save.</param>
[EditionFeature(Feature.DeepIntegrations)]
public sealed record BulkEditSummary(
    Guid Uid,
    DateTimeOffset MadeAt,
    string MadeBy,
    int ChangeCount,
    int ProductCount,
    string SourceSummary,
    IReadOnlyList<string> AdjustmentNumbers,
    DateTimeOffset UndoUntil,
    DateTimeOffset? UndoneAt,
    string? UndoneBy,
    Guid? Undoes);

/// <summary>One line of one save's account: a change as it stood on the
/// cell, with the product's identity beside it for the account to print.</summary>
[EditionFeature(Feature.DeepIntegrations)]
public sealed record BulkEditChangeRecord(
    Guid ProductUid,
    string ProductName,
    BulkEditColumnKey Key,
    BulkEditValue Before,
    BulkEditValue After);

/// <summary>
/// Default SavedAtOf answers absent, so a history that keeps no register save times need not
/// override it. The paged ChangesOf keeps the same order as the full one, so consecutive offsets
/// walk the whole list without gaps or repeats.
/// </summary>
[EditionFeature(Feature.DeepIntegrations)]
public interface IBulkEditHistory
{
    /// <summary>The most recent bulk-edit accounts, newest first.</summary>
    IReadOnlyList<BulkEditSummary> Recent(int limit);

    /// <summary>Every change one save made, in the order the save listed
    /// them.</summary>
    IReadOnlyList<BulkEditChangeRecord> ChangesOf(Guid bulkEditUid);

    /// <summary>The cells one save changed, one screen's slice of them in
    /// the save's order — a price list has thousands of cells, an account
    /// names them one page at a time.</summary>
    IReadOnlyList<BulkEditChangeRecord> ChangesOf(Guid bulkEditUid, int offset, int limit);

    /// <summary>When one save went to the register's memory, or absent for
    /// one the register never answered.</summary>
    DateTimeOffset? SavedAtOf(Guid clientKey) { return null; }
}
