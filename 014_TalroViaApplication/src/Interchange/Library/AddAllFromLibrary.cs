using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// One picked row: the library item plus the option rows the user chose.
/// </summary>
[EditionFeature(Feature.ApiReach)]
public sealed record AddAllSelection(Guid ItemUid, IReadOnlyList<Guid>? OptionUids = null);

/// <summary>
/// Bulk intake: lift the items matching the search filter, or an explicit picked set.
/// </summary>
[EditionFeature(Feature.ApiReach)]
public sealed record AddAllFromLibraryRequest(
    LibrarySearchRequest Filter,
    Guid ClientKey,
    IReadOnlyList<AddAllSelection>? Selected = null,
    AddLibraryLevels? Levels = null,
    Action<AddLibraryProgress>? Progress = null);

/// <summary>A progress tick: how far along the run is.</summary>
[EditionFeature(Feature.ApiReach)]
public readonly record struct AddLibraryProgress(AddLibraryPhase Phase, int Done, int Total, int Failed, int Skipped);
