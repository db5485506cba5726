#nullable enable
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Sync;

/// <summary>
/// What one machine can do with a shared dataset it already has.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface ISharedDatasetLocal
{
    /// <summary>Which datasets this build actually carries.</summary>
    IReadOnlyCollection<SharedEntityKind> RegisteredKinds { get; }

    /// <summary>
    /// This machine's manifest across its datasets.
    /// </summary>
    IReadOnlyList<SharedManifestEntry> Manifest();

    /// <summary>
    /// This machine's manifest for one dataset.
    /// </summary>
    public Task<IReadOnlyList<SharedManifestEntry>> ManifestAsync(
        SharedEntityKind kind, CancellationToken cancellationToken)
    {
        // Filters the full cross-dataset manifest on every call and completes synchronously; the
        // cancellation token is never observed. An implementation with a cheaper per-dataset
        // lookup can override this default.
        return Task.FromResult<IReadOnlyList<SharedManifestEntry>>(
            [.. Manifest().Where(entry => entry.Kind == kind)]);
    }

    /// <summary>Applies rows to this machine.</summary>
    SharedApplyOutcome Apply(IReadOnlyList<SharedRow> rows);
}
