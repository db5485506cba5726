using TalroVia.Application.Network;
using TalroVia.Application.Sync;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// What the host hands back for one <see cref="ReplicationRequestDto"/>: the
/// chunk, or the reason there is none. Pure serving rules (own-scope gating,
/// epoch check) live in <see cref="ReplicationHost"/>; this wrapper carries
/// either bounded journal entries or one case-2 resend refusal on the frame
/// protocol.
/// </summary>
public readonly record struct ReplicationReply(ReplicationChunk? Chunk, ReplicationRefusal Refusal);

/// <summary>
/// What the host hands back for one <see cref="DocumentRequestDto"/>: the ordered
/// documents and their streams, or the reason the request was
/// refused. Pure serving rules (document ids from the host's journal; own-scope
/// gating; epoch check; the indivisibility guard) live in
/// <see cref="ReplicationHost"/>; this wrapper carries either a bounded document
/// page or one case-2 refusal on the frame protocol.
/// </summary>
public readonly record struct DocumentReply(DocumentChunk? Documents, ReplicationRefusal Refusal);

/// <summary>
/// What the host hands back for one <see cref="StreamSetRequestDto"/>:
/// the requested stream versions and the blobs this store actually holds, or the
/// reason the request was refused. Pure serving rules (scope derived from the
/// columns, the epoch pin)
/// live in <see cref="ReplicationHost"/>; this wrapper carries either one set
/// reply or one case-2 refusal.
/// </summary>
public readonly record struct StreamSetReply(StreamSetChunk? Streams, ReplicationRefusal Refusal);

/// <summary>
/// What the host hands back for one <see cref="SharedManifestRequestDto"/>:
/// one version-aware manifest page or one case-2 refusal.
/// </summary>
public readonly record struct SharedManifestReply(
    SharedManifestPage? Page,
    ReplicationRefusal Refusal);

/// <summary>
/// What the host hands back for one <see cref="SharedRowRequestDto"/>: one
/// manifest-derived shared row page or one case-2 refusal.
/// </summary>
public readonly record struct SharedRowReply(SharedRowPage? Page, ReplicationRefusal Refusal);

/// <summary>
/// The serving policy the replication host runs with: a root serves
/// all chunks; a branch serves only the chunks it originated itself.
/// </summary>
public readonly record struct ReplicationServingRole(BranchRole Role, int OwnOrdinal)
{
    /// <summary>Root or own: does this host serve chunks originated by that device?</summary>
    public bool MayServe(int deviceOrdinal)
        => Role == BranchRole.Coordinator || deviceOrdinal == OwnOrdinal;

    /// <summary>May relay a peer's directory to other peers: root only.</summary>
    public bool MayRelay => Role == BranchRole.Coordinator;

    /// <summary>Arbitrates the offline case-2 scan-in race: the root only.</summary>
    public bool MayArbitrate => Role == BranchRole.Coordinator;
}
