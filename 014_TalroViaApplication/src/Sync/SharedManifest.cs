#nullable enable
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Sync;

/// <summary>
/// Which part of one dataset a caller wants.
/// </summary>
/// <param name="Kind">The dataset.</param>
/// <param name="AfterIndex">The index the requested page starts after.</param>
[EditionFeature(Feature.LanSync)]
public sealed record SharedManifestRequest(
    SharedEntityKind Kind,
    int AfterIndex);

/// <summary>
/// One index-keyed page of a dataset manifest.
/// </summary>
/// <param name="Kind">The dataset.</param>
/// <param name="AfterIndex">The index this page started after.</param>
/// <param name="Entries">The entries on this page.</param>
/// <param name="More">True when another page may follow.</param>
[EditionFeature(Feature.LanSync)]
public sealed record SharedManifestPage(
    SharedEntityKind Kind,
    int AfterIndex,
    IReadOnlyList<SharedManifestEntry> Entries,
    bool More);
