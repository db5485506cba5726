#nullable enable
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Sync;

/// <summary>
/// What one machine admits having to a peer that asks.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface ISharedDatasetServer
{
    /// <summary>One page.</summary>
    Task<SharedManifestPage> ManifestAsync(
        SharedManifestRequest request, CancellationToken cancellationToken);

    /// <summary>The rows asked for.</summary>
    Task<SharedRowPage> RowsAsync(
        SharedRowRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// True when the most recent answer this host gave a peer was unreadable.
    /// False unless an implementation says otherwise.
    /// </summary>
    public bool LastAnswerWasUnreadable => false;
}
