using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>Move products out of the working copy into the library, or archive them — on the main computer only.</summary>
[EditionFeature(Feature.Library)]
public sealed record MoveToLibraryRequest(IReadOnlyList<Guid> ProductUids);

/// <summary>What happened, broken down honestly so the user sees exactly which record each count counts.</summary>
/// <param name="Moved">Now shared with the team — edits from every computer reach them again.</param>
/// <param name="Archived">No longer sold; kept,<b>not</b> shared, so they stay off the other computers.</param>
/// <param name="LeftAlone">Not in anyone's working copy: someone else shares them, so there's nothing here to take back.</param>
/// <param name="Refused">It changed on this computer since you read the list or the circle needed settling — try again; nothing was lost.</param>
/// <param name="NotMainComputer">This computer isn't the main one, so there is nothing shared to move — say that, don't pretend.</param>
[EditionFeature(Feature.Library)]
public sealed record MoveToLibraryOutcome(int Moved, int Archived, int LeftAlone, int Refused, bool NotMainComputer = false);

/// <summary>The rule's call on one product, for the move's own advance preview.</summary>
[EditionFeature(Feature.Library)]
public sealed record MoveToLibraryDecision(
    Guid ProductUid,
    MoveToLibraryAction Action,
    MoveToLibraryWhy Why,
    ProductUse Uses = ProductUse.None);

/// <summary>
/// How the move will go if the user commits it now — for the dialog to show on opening,
/// so the prompt can say "back into your working copy" or "put away" rather than naming
/// two outcomes that won't both be real (the UI shows only what's possible).
/// </summary>
/// <param name="Moving">Would be shared again — when applied, edits from every computer reach them.</param>
/// <param name="Archiving">Would be kept, not shared, so they stay off the other computers.</param>
/// <param name="LeftAlone">Nothing here to take back: someone else shares them; reports only.</param>
/// <param name="NotMainComputer">When true, nothing would be applied anyway.</param>
/// <param name="Decisions">The rule behind the counts, one call per product.</param>
[EditionFeature(Feature.Library)]
public sealed record MoveToLibraryPreview(
    int Moving,
    int Archiving,
    int LeftAlone,
    bool NotMainComputer = false,
    IReadOnlyList<MoveToLibraryDecision>? Decisions = null)
{
    /// <summary>
    /// The positional Decisions parameter may be null, and this property replaces it with an empty
    /// list, so readers can always enumerate Decisions without a null check. The same fallback
    /// applies when the record is built through the constructor, but a later "with { Decisions =
    /// null }" sets the property directly and skips it, leaving null.
    /// </summary>
    public IReadOnlyList<MoveToLibraryDecision> Decisions { get; init; } = Decisions ?? [];
}

/// <summary>A page out of the imports folder — every import ever made, read only.</summary>
[EditionFeature(Feature.Library)]
public sealed record ImportRecordsRequest(int Skip = 0, int Take = 50);

/// <summary>
/// Total is the count across the whole imports folder, not the length of Records, so a caller can
/// work out how many pages remain from Skip and Take. Records may hold fewer than Take entries on
/// the last page, or none when Skip reaches past Total.
/// </summary>
[EditionFeature(Feature.Library)]
public sealed record ImportRecordsPage(IReadOnlyList<ImportRecordSummary> Records, int Total);

/// <summary>One import out of the folder — its products a page at a time, capped so no import loads whole just to be opened.</summary>
[EditionFeature(Feature.Library)]
public sealed record ImportRecordReadRequest(
    Guid Uid,
    string Number = "",
    int SkipProducts = 0,
    int TakeProducts = 200);
