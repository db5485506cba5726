using TalroVia.Application.Sync;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// The reconciler's LAN end: one connection per request, this end connecting -- the SAME shape
/// <see cref="ReplicationExchange.RequestDocumentsAsync"/> uses.
/// </summary>
public sealed class PeerSharedDataset : ISharedDatasetServer
{
    public TalroVia.Application.Sync.ReplicationRefusal Refusal { get; private set; }
    /// <summary>
    /// True when the last refusal was an UNREADABLE ANSWER rather than an identified one.
    /// </summary>
    public bool LastAnswerWasUnreadable => Refusal == TalroVia.Application.Sync.ReplicationRefusal.Unreadable;

    private readonly Func<CancellationToken, Task<PeerConnection?>> connect;

    public PeerSharedDataset(Func<CancellationToken, Task<PeerConnection?>> connect) => this.connect = connect;

    public async Task<SharedManifestPage> ManifestAsync(SharedManifestRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A fresh connection per request, disposed when the method returns whether or not the
        // exchange threw.
        await using var connection = await connect(cancellationToken).ConfigureAwait(false);
        // A peer that cannot be reached answers nothing, as a refusal would.
        if (connection is null)
        {
            Refusal = TalroVia.Application.Sync.ReplicationRefusal.Unavailable;
            return null;
        }
        var reply = await ReplicationExchange.RequestSharedManifestAsync(connection, request, cancellationToken).ConfigureAwait(false);
        // Refusal reflects only the latest manifest or rows call; concurrent calls on one instance
        // overwrite each other.
        Refusal = reply.Refusal;
        return reply.Page;
    }

    public async Task<SharedRowPage> RowsAsync(SharedRowRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        await using var connection = await connect(cancellationToken).ConfigureAwait(false);
        if (connection is null)
        {
            Refusal = TalroVia.Application.Sync.ReplicationRefusal.Unavailable;
            return null;
        }
        var reply = await ReplicationExchange.RequestSharedRowsAsync(connection, request, cancellationToken).ConfigureAwait(false);
        Refusal = reply.Refusal;
        return reply.Page;
    }
}
