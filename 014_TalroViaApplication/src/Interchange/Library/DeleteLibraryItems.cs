using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Remove items (and their linked option rows) from the library.
/// </summary>
[EditionFeature(Feature.ApiReach)]
public sealed record DeleteLibraryItemsRequest(IReadOnlyList<Guid> ItemUids, Guid ClientKey, string Description = "");

/// <summary>
/// The run's verdict and counts of deleted items, deleted options, kept items and removed sources.
/// </summary>
[EditionFeature(Feature.ApiReach)]
public sealed record DeleteLibraryItemsOutcome(
    DeleteLibraryVerdict Verdict,
    int Deleted,
    int OptionsDeleted,
    int Kept,
    int SourcesRemoved,
    bool Replayed = false);
