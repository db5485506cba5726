using TalroVia.Application.Network;
using TalroVia.Application.Sync;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// What one exchange on an accepted branch connection amounted to. Each handler has its own verdict
/// type; this puts them side by side under one tag so callers log one shape and assert on one
/// discriminant.
/// </summary>
public readonly record struct BranchExchangeOutcome(
    BranchExchangeKind Kind,
    PairingVerdict Pairing,
    ReplicationServeVerdict Replication);

/// <summary>
/// Runs whichever exchange a branch's first byte announced. Every listener that serves branches
/// uses this rather than its own dispatch switch, so a change feed request and a pairing request
/// cannot hang off different code paths.
/// </summary>
/// <remarks>
/// The first byte decides. A pairing code and a replication request are disjoint sets of message
/// kinds, so an installation serving both roles does not need two listeners.
/// </remarks>
public static class BranchExchange
{
    /// <summary>
    /// Reads one frame, routes it, and returns what the exchange amounted to. Nothing is returned
    /// until the handler has finished, so the caller can close the connection on a definite
    /// boundary. An unknown first byte comes back as <see cref="BranchExchangeKind.Unknown"/>
    /// rather than an exception.
    /// </summary>
    public static async Task<BranchExchangeOutcome> ServeAsync(
        PeerConnection connection,
        Func<PairingClaim, byte[], CancellationToken, Task<PairingOutcome>> redeem,
        Func<ReplicationRequest, CancellationToken, Task<ReplicationChunk>> plan,
        Func<PeerIdentity, StreamSetRequest, CancellationToken, Task<StreamSetChunk>> planSet,
        Func<DocumentRequest, CancellationToken, Task<DocumentChunk>> readDocuments,
        ICoordinatorClaimSigner claimSigner,
        ReplicationServingRole serving,
        ISharedDatasetServer? sharedData = null,
        IClaimRegistry? claims = null,
        Func<Guid, IReadOnlyList<RevokedDevice>>? revocations = null,
        Func<Guid, CancellationToken, Task<MasterIdentity?>>? masterIdentity = null,
        Func<Guid, CancellationToken, Task<BranchCredentialSet?>>? credentials = null,
        Func<PeerIdentity, string, CancellationToken, Task<bool>>? peerVersion = null,
        CancellationToken cancellationToken = default)
    {
        // Only the handlers every role needs are checked here; the optional ones stay null when a
        // role does not offer that exchange, and are passed on as null to the matching handler
        // rather than rejected.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(redeem);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(planSet);
        ArgumentNullException.ThrowIfNull(readDocuments);
        ArgumentNullException.ThrowIfNull(claimSigner);

        // Exactly one frame is read, capped at 16384 bytes and bounded by the pairing timeout,
        // before anything is known about the peer; every exchange kind, including replication,
        // shares this limit on its first message.
        var (kind, payload) = await BranchFraming.ReadAsync(
            connection, 16384,
            LanEndpoints.PairingExchangeTimeout, cancellationToken).ConfigureAwait(false);

        // The one byte is tested against both enums by cast; this relies on pairing and
        // replication kinds having disjoint numeric values, so a value added to either enum must
        // not collide with the other or it will be routed to whichever branch is tested first.
        if ((PairingMessageKind)kind is PairingMessageKind.Claim)
        {
            // The original kind is passed along because one handler serves pair, authority renewal
            // and revoke, and it needs to know which of the three it is answering.
            var verdict = await PairingExchange.ServeAsync(
                connection, (PairingMessageKind)kind, payload, redeem, cancellationToken).ConfigureAwait(false);

            // Pairing verdicts fill the first slot and leave the replication slot at its default;
            // callers must read the slot matching Kind, since the other holds only a default
            // value.
            return new BranchExchangeOutcome(BranchExchangeKind.Pairing, verdict,
                default);
        }

        if ((ReplicationMessageKind)kind == ReplicationMessageKind.CoordinatorClaimRequest)
        {
            await ReplicationExchange.ServeClaimAsync(
                connection, payload, claimSigner, cancellationToken).ConfigureAwait(false);

            // A coordinator claim yields no verdict of either type, so both slots are default and
            // only Kind records that it ran.
            return new BranchExchangeOutcome(BranchExchangeKind.CoordinatorClaim, default, default);
        }

        if ((ReplicationMessageKind)kind == ReplicationMessageKind.DocumentRequest)
        {
            var verdict = await ReplicationExchange.ServeDocumentsAsync(
                connection, payload, readDocuments, serving, cancellationToken)
                .ConfigureAwait(false);

            return new BranchExchangeOutcome(BranchExchangeKind.Document, default, verdict);
        }

        // Manifest and document set requests share one outcome kind; the handler receives the raw
        // kind to tell them apart.
        if ((ReplicationMessageKind)kind is ReplicationMessageKind.SharedManifestRequest or ReplicationMessageKind.SharedRowRequest)
        {
            // sharedData may be null here when this role serves no shared dataset; the handler
            // gets it as is.
            var verdict = await ReplicationExchange.ServeSharedDatasetAsync(
                connection, (ReplicationMessageKind)kind, payload, sharedData, serving, cancellationToken).ConfigureAwait(false);

            return new BranchExchangeOutcome(BranchExchangeKind.SharedDataset, default, verdict);
        }

        if ((ReplicationMessageKind)kind == ReplicationMessageKind.StreamSetRequest)
        {
            var verdict = await ReplicationExchange.ServeStreamSetAsync(
                connection, payload, planSet, serving, cancellationToken).ConfigureAwait(false);
            return new BranchExchangeOutcome(BranchExchangeKind.StreamSet, default, verdict);
        }

        // Revocation, master identity, credentials, version and held order requests each forward
        // an optional delegate or registry that may be null for this role.
        if ((ReplicationMessageKind)kind == ReplicationMessageKind.RevocationListRequest)
        {
            var verdict = await ReplicationExchange.ServeRevocationsAsync(
                connection, payload, revocations, serving, cancellationToken).ConfigureAwait(false);

            return new BranchExchangeOutcome(BranchExchangeKind.Revocation, default, verdict);
        }

        if ((ReplicationMessageKind)kind == ReplicationMessageKind.MasterIdentityRequest)
        {
            var verdict = await ReplicationExchange.ServeMasterIdentityAsync(
                connection, payload, masterIdentity, serving, cancellationToken).ConfigureAwait(false);

            return new BranchExchangeOutcome(BranchExchangeKind.MasterIdentity, default, verdict);
        }

        if ((ReplicationMessageKind)kind == ReplicationMessageKind.CredentialRequest)
        {
            var verdict = await ReplicationExchange.ServeCredentialsAsync(
                connection, payload, credentials, serving, cancellationToken).ConfigureAwait(false);

            return new BranchExchangeOutcome(BranchExchangeKind.Credentials, default, verdict);
        }

        if ((ReplicationMessageKind)kind == ReplicationMessageKind.PeerVersionReport)
        {
            var verdict = await ReplicationExchange.ServePeerVersionAsync(
                connection, payload, peerVersion, serving, cancellationToken).ConfigureAwait(false);
            return new BranchExchangeOutcome(BranchExchangeKind.PeerVersion, default, verdict);
        }

        if ((ReplicationMessageKind)kind == ReplicationMessageKind.HeldOrderClaimRequest)
        {
            var verdict = await ReplicationExchange.ServeHeldOrderClaimAsync(
                connection, payload, claims, serving, cancellationToken).ConfigureAwait(false);

            return new BranchExchangeOutcome(BranchExchangeKind.HeldOrderClaim, default, verdict);
        }

        // The plain change feed request is tested last, after every more specific replication
        // kind, so it is reached only when none of those matched.
        if ((ReplicationMessageKind)kind == ReplicationMessageKind.Request)
        {
            var verdict = await ReplicationExchange.ServeAsync(
                connection, payload, plan, serving, cancellationToken).ConfigureAwait(false);

            return new BranchExchangeOutcome(BranchExchangeKind.Replication, default, verdict);
        }

        // No bytes are written back for an unrecognised kind; the caller decides how to close the
        // connection.
        return new BranchExchangeOutcome(BranchExchangeKind.Unknown, default, default);
    }
}
