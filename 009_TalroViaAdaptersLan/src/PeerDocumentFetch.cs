using TalroVia.Application.Sync;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// The document materializer's REQUEST END over the LAN: one connection's worth of one request chain's paging, through
/// <see cref="ReplicationExchange"/>. The connection is opened by the caller and is neither opened nor closed here.
/// </summary>
public sealed class PeerDocumentFetch(PeerConnection connection) : IDocumentFetch
{
    /// <summary>Why the last <see cref="FetchAsync"/> answered nothing.</summary>
    public ReplicationRefusal Refusal { get; private set; }

    public async Task<DocumentChunk> FetchAsync(DocumentRequest request, CancellationToken cancellationToken)
    {
        var reply = await ReplicationExchange.RequestDocumentsAsync(connection, request, cancellationToken).ConfigureAwait(false);
        // Overwritten on every call, so it only ever describes the most recent fetch.
        Refusal = reply.Refusal;
        return reply.Documents;
    }
}
