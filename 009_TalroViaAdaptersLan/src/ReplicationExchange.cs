using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Network;
using TalroVia.Application.Sync;

namespace TalroVia.Adapters.Lan;

/// <summary>Issues and answers replication requests over an open paired connection.</summary>
/// <remarks>
/// Each request side writes one framed message and reads one framed reply, bounded by
/// <see cref="LanEndpoints.ReplicationExchangeTimeout"/>. Each serving side checks that the connection carries a
/// paired peer before it decodes anything, then checks its own serving role, and answers with either the
/// requested data or a framed refusal.
/// </remarks>
public static class ReplicationExchange
{
    /// <summary>Asks <paramref name="connection"/>'s serving role for one chunk of one required stream.</summary>
    /// <remarks>
    /// Every refusal leaves `Chunk` absent with `Refusal` set, as does a reply that cannot be read, so the result
    /// is total — a caller never has to guess what an absent chunk means.
    /// </remarks>
    public static async Task<ReplicationReply> RequestAsync(
        PeerConnection connection, ReplicationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The request goes out in full before the reply is read. A failed write throws here and
        // nothing is read.
        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.Request, ReplicationWire.Encode(request),
            ReplicationWire.MaximumPayload, cancellationToken).ConfigureAwait(false);

        (byte kind, byte[] bytes) = await BranchFraming.ReadAsync(
            connection,
            ReplicationWire.MaximumPayload,
            LanEndpoints.ReplicationExchangeTimeout,
            cancellationToken).ConfigureAwait(false);

        // A chunk frame that fails to decode falls through to `Unreadable`. It is never read as a
        // refusal, even though the frame kind was correct.
        if (kind == (byte)ReplicationMessageKind.Chunk
            && ReplicationWire.TryDecodeChunk(bytes, out ReplicationChunk? chunk)
            && chunk is not null)
        {
            return new ReplicationReply(chunk, default);
        }
        // Only a refusal the peer actually sent and that decodes is passed through as the peer's
        // reason. Anything else is reported as `Unreadable` below.
        if (kind == (byte)ReplicationMessageKind.Refusal
            && ReplicationWire.TryDecodeRefusal(bytes, out ReplicationRefusal refusal))
        {
            return new ReplicationReply(null, refusal);
        }

        // This is the catch-all for an unknown frame kind or a body that does not decode. A
        // timeout or cancellation in the read is not turned into a reply here.
        return new ReplicationReply(null, ReplicationRefusal.Unreadable);
    }

    /// <summary>Asks <paramref name="connection"/>'s serving role for one page of a shared good or pricing source.</summary>
    /// <remarks>
    /// The total-result rule matches <see cref="RequestAsync"/>: a reply that cannot be opened is reported as
    /// unreadable, so a caller never has to guess what an absent page means and never reads a rejected answer
    /// as true.
    /// </remarks>
    public static async Task<SharedManifestReply> RequestSharedManifestAsync(
        PeerConnection connection, SharedManifestRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(request);

        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.SharedManifestRequest, SharedDatasetWire.Encode(request),
            SharedDatasetWire.MaximumPayload, cancellationToken).ConfigureAwait(false);

        (byte kind, byte[] bytes) = await BranchFraming.ReadAsync(
            connection,
            SharedDatasetWire.MaximumPayload,
            LanEndpoints.ReplicationExchangeTimeout,
            cancellationToken).ConfigureAwait(false);

        // The shared-dataset exchange uses `SharedDatasetWire.MaximumPayload` on both sides, not
        // the replication limit. The serving side writes with the same value.
        if (kind == (byte)ReplicationMessageKind.SharedManifestPage
            && SharedDatasetWire.TryDecodeManifestPage(bytes, out SharedManifestPage? page)
            && page is not null)
        {
            return new SharedManifestReply(page, default);
        }
        if (kind == (byte)ReplicationMessageKind.Refusal
            && ReplicationWire.TryDecodeRefusal(bytes, out ReplicationRefusal refusal))
        {
            return new SharedManifestReply(null, refusal);
        }

        return new SharedManifestReply(null, ReplicationRefusal.Unreadable);
    }

    /// <summary>Asks <paramref name="connection"/>'s serving role for one bounded run of shared-dataset rows.</summary>
    /// <remarks>
    /// Mirrors <see cref="RequestSharedManifestAsync"/> for the value half of the pair.
    /// </remarks>
    public static async Task<SharedRowReply> RequestSharedRowsAsync(
        PeerConnection connection, SharedRowRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(request);

        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.SharedRowRequest, SharedDatasetWire.Encode(request),
            SharedDatasetWire.MaximumPayload, cancellationToken).ConfigureAwait(false);

        (byte kind, byte[] bytes) = await BranchFraming.ReadAsync(
            connection,
            SharedDatasetWire.MaximumPayload,
            LanEndpoints.ReplicationExchangeTimeout,
            cancellationToken).ConfigureAwait(false);

        if (kind == (byte)ReplicationMessageKind.SharedRowPage
            && SharedDatasetWire.TryDecodeRowPage(bytes, out SharedRowPage? page)
            && page is not null)
        {
            return new SharedRowReply(page, default);
        }
        if (kind == (byte)ReplicationMessageKind.Refusal
            && ReplicationWire.TryDecodeRefusal(bytes, out ReplicationRefusal refusal))
        {
            return new SharedRowReply(null, refusal);
        }

        return new SharedRowReply(null, ReplicationRefusal.Unreadable);
    }

    /// <summary>Asks <paramref name="connection"/>'s serving role for one chunk of one stream inside a bounded date range.</summary>
    public static async Task<StreamSetReply> RequestStreamSetAsync(
        PeerConnection connection, StreamSetRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(request);

        // Stream-set requests and chunks share `ReplicationWire.MaximumPayload` with single-stream
        // chunks.
        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.StreamSetRequest, ReplicationWire.Encode(request),
            ReplicationWire.MaximumPayload, cancellationToken).ConfigureAwait(false);

        (byte kind, byte[] bytes) = await BranchFraming.ReadAsync(
            connection,
            ReplicationWire.MaximumPayload,
            LanEndpoints.ReplicationExchangeTimeout,
            cancellationToken).ConfigureAwait(false);

        if (kind == (byte)ReplicationMessageKind.StreamSetChunk
            && ReplicationWire.TryDecodeStreamSetChunk(bytes, out StreamSetChunk? chunk)
            && chunk is not null)
        {
            return new StreamSetReply(chunk, default);
        }
        if (kind == (byte)ReplicationMessageKind.Refusal
            && ReplicationWire.TryDecodeRefusal(bytes, out ReplicationRefusal refusal))
        {
            return new StreamSetReply(null, refusal);
        }

        return new StreamSetReply(null, ReplicationRefusal.Unreadable);
    }

    /// <summary>Answers <paramref name="payload"/> by producing one chunk of the requested stream through <paramref name="plan"/>.</summary>
    /// <remarks>
    /// A request for a device stream the serving role does not hold is refused rather than answered.
    /// </remarks>
    public static async Task<ReplicationServeVerdict> ServeAsync(
        PeerConnection connection,
        byte[] payload,
        Func<ReplicationRequest, CancellationToken, Task<ReplicationChunk?>> plan,
        ReplicationServingRole serving,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(plan);

        // The check happens before anything else. A caller that has not paired is refused without its frame being
        // decoded or its stream looked up, because the decode and the lookup both belong to the authenticated
        // exchange — running either for a stranger would do work on behalf of someone who has not been let in.
        if (connection.Peer is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotPaired, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotPaired;
        }

        // The role check for this exchange depends on the decoded request's device ordinal, so
        // here the decode has to come before the role check. In `ServeStreamSetAsync` the order is
        // reversed, because `MayRelay` needs nothing from the payload.
        if (!ReplicationWire.TryDecodeRequest(payload, out ReplicationRequest request))
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unreadable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnreadable;
        }

        if (!serving.MayServe(request.DeviceOrdinal))
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotThisTillsStream, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotThisTillsStream;
        }

        ReplicationChunk? chunk = await plan(request, cancellationToken).ConfigureAwait(false);
        // A planner that returns null is answered with `Unavailable`, so the requester always
        // receives a frame and never waits out the timeout.
        if (chunk is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unavailable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnavailable;
        }

        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.Chunk, ReplicationWire.Encode(chunk),
            ReplicationWire.MaximumPayload, cancellationToken).ConfigureAwait(false);

        // `Served` means a chunk frame was written. Every other verdict above means a refusal
        // frame was written instead.
        return ReplicationServeVerdict.Served;
    }

    /// <summary>Answers <paramref name="payload"/> by producing one chunk of a bounded date range across the requested streams, through <paramref name="planSet"/>.</summary>
    /// <remarks>
    /// A serving role that may not relay is refused the same way it is for a request for a stream it does not hold.
    /// </remarks>
    public static async Task<ReplicationServeVerdict> ServeStreamSetAsync(
        PeerConnection connection,
        byte[] payload,
        Func<PeerIdentity, StreamSetRequest, CancellationToken, Task<StreamSetChunk?>> planSet,
        ReplicationServingRole serving,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(planSet);

        // Same discipline as `ServeAsync`: the paired-identity check comes before the decode and the read.
        PeerIdentity? peer = connection.Peer;
        if (peer is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotPaired, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotPaired;
        }

        // This check needs nothing from the payload, so it runs before the decode. A role that may
        // not relay is refused without its frame ever being parsed. `ServeSharedDatasetAsync` uses
        // the same order.
        if (!serving.MayRelay)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotThisTillsStream, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotThisTillsStream;
        }

        if (!ReplicationWire.TryDecodeStreamSetRequest(payload, out StreamSetRequest request)
            || request is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unreadable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnreadable;
        }

        // The authenticated peer is passed to `planSet` alongside the request, so the planner sees
        // who asked from the channel itself and not from anything in the payload.
        StreamSetChunk? chunk = await planSet(peer, request, cancellationToken).ConfigureAwait(false);
        if (chunk is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unavailable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnavailable;
        }

        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.StreamSetChunk, ReplicationWire.Encode(chunk),
            ReplicationWire.MaximumPayload, cancellationToken).ConfigureAwait(false);
        return ReplicationServeVerdict.Served;
    }

    /// <summary>Answers one shared-dataset request on the same server code <see cref="ServeAsync"/> and <see cref="ServeDocumentsAsync"/> use.</summary>
    /// <remarks>
    /// <paramref name="kind"/> names which of the pair arrived — that byte is the whole difference between the
    /// two halves, and nothing in the message's own bytes repeats it. So no reply carries the kind back: each
    /// half can only ever be waiting on its own answer.
    /// </remarks>
    public static async Task<ReplicationServeVerdict> ServeSharedDatasetAsync(
        PeerConnection connection,
        ReplicationMessageKind kind,
        byte[] payload,
        ISharedDatasetServer shared,
        ReplicationServingRole serving,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);

        // Same paired-identity and serving-role discipline as `ServeAsync` and `ServeDocumentsAsync` — a
        // peer that has not paired, or a role that may not relay, gets the same `Refusal` answer the rest of
        // this exchange uses.
        if (connection.Peer is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotPaired, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotPaired;
        }
        if (!serving.MayRelay)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotThisTillsStream, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotThisTillsStream;
        }
        // A missing server is checked only after pairing and role. A peer that is unpaired or not
        // allowed to relay is told so, and is not told that the data is unavailable.
        if (shared is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unavailable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnavailable;
        }

        // `kind` is the only thing that tells the two halves apart. Any kind other than
        // `SharedManifestRequest` is decoded as a row request, so a caller must route only these
        // two kinds here.
        if (kind == ReplicationMessageKind.SharedManifestRequest)
        {
            if (!SharedDatasetWire.TryDecodeManifestRequest(payload, out SharedManifestRequest request)
                || request is null)
            {
                await RefuseAsync(
                    connection, ReplicationRefusal.Unreadable, cancellationToken).ConfigureAwait(false);
                return ReplicationServeVerdict.RefusedUnreadable;
            }

            SharedManifestPage? page = await shared.ManifestAsync(request, cancellationToken)
                .ConfigureAwait(false);
            if (page is null)
            {
                await RefuseAsync(
                    connection, ReplicationRefusal.Unavailable, cancellationToken).ConfigureAwait(false);
                return ReplicationServeVerdict.RefusedUnavailable;
            }

            await BranchFraming.WriteAsync(
                connection, (byte)ReplicationMessageKind.SharedManifestPage, SharedDatasetWire.Encode(page),
                SharedDatasetWire.MaximumPayload, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            if (!SharedDatasetWire.TryDecodeRowRequest(payload, out SharedRowRequest request)
                || request is null)
            {
                await RefuseAsync(
                    connection, ReplicationRefusal.Unreadable, cancellationToken).ConfigureAwait(false);
                return ReplicationServeVerdict.RefusedUnreadable;
            }

            SharedRowPage? page = await shared.RowsAsync(request, cancellationToken).ConfigureAwait(false);
            if (page is null)
            {
                await RefuseAsync(
                    connection, ReplicationRefusal.Unavailable, cancellationToken).ConfigureAwait(false);
                return ReplicationServeVerdict.RefusedUnavailable;
            }

            await BranchFraming.WriteAsync(
                connection, (byte)ReplicationMessageKind.SharedRowPage, SharedDatasetWire.Encode(page),
                SharedDatasetWire.MaximumPayload, cancellationToken).ConfigureAwait(false);
        }

        return ReplicationServeVerdict.Served;
    }

    /// <summary>Asks <paramref name="connection"/>'s coordinator to hand over its document tree.</summary>
    public static async Task<DocumentReply> RequestDocumentsAsync(
        PeerConnection connection, DocumentRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // This is checked before anything is written, so a malformed run is thrown back to the
        // caller and never costs a round trip. The serving side applies the same `IsWellFormed`
        // test and refuses with `Unreadable`.
        if (!request.IsWellFormed)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request), request,
                "A document run must name a real stream and a run that does not end before it begins.");
        }

        // Documents use `DocumentWire.MaximumPayload` for both the request and the reply. The
        // serving side writes its chunk with the same limit.
        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.DocumentRequest, DocumentWire.Encode(request),
            DocumentWire.MaximumPayload, cancellationToken).ConfigureAwait(false);

        (byte kind, byte[] bytes) = await BranchFraming.ReadAsync(
            connection,
            DocumentWire.MaximumPayload,
            LanEndpoints.ReplicationExchangeTimeout,
            cancellationToken).ConfigureAwait(false);

        // This starts as `Unreadable` so every path that does not reach the chunk decode keeps
        // that value. If `kind` is not `DocumentChunk`, the `&&` short-circuits, `TryDecodeChunk`
        // never runs, and `refusal` stays `Unreadable`.
        var refusal = ReplicationRefusal.Unreadable;
        // `TryDecodeChunk` reports a local decode refusal through `refusal` even when it fails.
        // The final return reads it so that `DocumentPartsDisagree` survives and is not flattened into
        // `Unreadable`.
        if (kind == (byte)ReplicationMessageKind.DocumentChunk
            && DocumentWire.TryDecodeChunk(bytes, out DocumentChunk? chunk, out refusal)
            && chunk is not null)
        {
            return new DocumentReply(chunk, default);
        }
        if (kind == (byte)ReplicationMessageKind.Refusal
            && ReplicationWire.TryDecodeRefusal(bytes, out ReplicationRefusal peerRefusal))
        {
            return new DocumentReply(null, peerRefusal);
        }

        // Only `DocumentPartsDisagree` from the local decode is passed through. Any other local decode
        // outcome, including one the decoder did not set, is reported as `Unreadable`.
        return new DocumentReply(null, refusal == ReplicationRefusal.DocumentPartsDisagree
            ? ReplicationRefusal.DocumentPartsDisagree
            : ReplicationRefusal.Unreadable);
    }

    /// <summary>Serves <paramref name="connection"/> its document tree from a document repository the caller supplies.</summary>
    /// <remarks>
    /// The repository belongs to the caller, never to this adapter: the LAN layer produces a chunk of
    /// opaque bytes and never opens a document path.
    /// </remarks>
    public static async Task<ReplicationServeVerdict> ServeDocumentsAsync(
        PeerConnection connection,
        byte[] payload,
        Func<DocumentRequest, CancellationToken, Task<DocumentChunk?>> read,
        ReplicationServingRole serving,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(read);

        // The pairing check comes before the decode so an unpaired caller is refused without being served or
        // burdened with the wire's parse path.
        if (connection.Peer is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotPaired, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotPaired;
        }

        // A request that decodes but is not well formed gets the same `Unreadable` answer as bytes
        // that do not decode. The requesting side rejects such a request before sending it.
        if (!DocumentWire.TryDecodeRequest(payload, out DocumentRequest request) || !request.IsWellFormed)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unreadable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnreadable;
        }

        if (!serving.MayServe(request.DeviceOrdinal))
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotThisTillsStream, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotThisTillsStream;
        }

        DocumentChunk? chunk = await read(request, cancellationToken).ConfigureAwait(false);
        if (chunk is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unavailable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnavailable;
        }

        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.DocumentChunk, DocumentWire.Encode(chunk),
            DocumentWire.MaximumPayload, cancellationToken).ConfigureAwait(false);
        return ReplicationServeVerdict.Served;
    }

    /// <summary>Asks the peer on <paramref name="connection"/> to prove it is the coordinator, and checks the answer.</summary>
    /// <remarks>
    /// The proof is checked through <paramref name="verifier"/>. A reply that is not a readable proof is
    /// <see cref="CoordinatorClaimVerdict.Declined"/>, an empty proof is <see cref="CoordinatorClaimVerdict.Unavailable"/>,
    /// and a signature that does not verify is <see cref="CoordinatorClaimVerdict.Forged"/>.
    /// </remarks>
    public static async Task<CoordinatorClaimVerdict> ClaimAsync(
        PeerConnection connection,
        CoordinatorClaimChallenge challenge,
        ICoordinatorClaimVerifier verifier,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(verifier);

        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.CoordinatorClaimRequest, CoordinatorClaim.Encode(challenge),
            ReplicationWire.MaximumPayload, cancellationToken).ConfigureAwait(false);

        (byte kind, byte[] bytes) = await BranchFraming.ReadAsync(
            connection,
            ReplicationWire.MaximumPayload,
            LanEndpoints.ReplicationExchangeTimeout,
            cancellationToken).ConfigureAwait(false);

        // Anything short of a well-formed proof is Declined, whether the reply was a refusal or a reply this
        // build cannot read.
        if (kind != (byte)ReplicationMessageKind.CoordinatorClaimProof
            || !CoordinatorClaim.TryDecodeProof(bytes, out byte[]? signature))
        {
            return CoordinatorClaimVerdict.Declined;
        }
        // An empty answer is the well-formed shape a peer sends when it has nothing to sign with.
        if (signature!.Length == 0)
        {
            return CoordinatorClaimVerdict.Unavailable;
        }

        // The verifier checks the signature against the payload built from the challenge this side
        // sent, never against anything taken from the reply. A proof made for a different
        // challenge therefore does not verify.
        return verifier.Verifies(CoordinatorClaim.PayloadFor(challenge), signature)
            ? CoordinatorClaimVerdict.Proved
            : CoordinatorClaimVerdict.Forged;
    }

    /// <summary>Answers a claim challenge with a signature from <paramref name="signer"/>.</summary>
    /// <remarks>
    /// A signer that refuses answers with an empty proof.
    /// </remarks>
    /// <returns><see langword="true"/> when a signature was sent.</returns>
    public static async Task<bool> ServeClaimAsync(
        PeerConnection connection,
        byte[] payload,
        ICoordinatorClaimSigner signer,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(signer);

        // This returns `false` as well, so to a caller a pairing refusal looks the same as a
        // signer that declined. Only the frame sent to the peer differs.
        if (connection.Peer is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotPaired, cancellationToken).ConfigureAwait(false);
            return false;
        }

        // An unreadable challenge gets a refusal frame, not an empty proof. `ClaimAsync` reports
        // that as `Declined`, whereas a peer with nothing to sign with is reported as
        // `Unavailable`.
        if (!CoordinatorClaim.TryDecodeChallenge(payload, out CoordinatorClaimChallenge challenge))
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unreadable, cancellationToken).ConfigureAwait(false);
            return false;
        }

        // A signer that returns null still produces a reply. It is sent as an empty proof, which
        // `ClaimAsync` reads as `Unavailable` and not as `Declined`. The return value tells the
        // caller that no signature went out.
        byte[]? signature = signer.Sign(CoordinatorClaim.PayloadFor(challenge));

        await BranchFraming.WriteAsync(
            connection,
            (byte)ReplicationMessageKind.CoordinatorClaimProof,
            CoordinatorClaim.Encode(signature ?? Array.Empty<byte>()),
            ReplicationWire.MaximumPayload,
            cancellationToken).ConfigureAwait(false);
        return signature is not null;
    }

    /// <summary>Asks the coordinator on <paramref name="connection"/> to decide a held-order claim.</summary>
    /// <remarks>
    /// A refusal or a reply this build cannot read is answered as an unavailable verdict naming nothing.
    /// </remarks>
    public static async Task<ClaimOutcome> ClaimHeldOrderAsync(
        PeerConnection connection,
        ClaimRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(request);

        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.HeldOrderClaimRequest, HeldOrderClaimWire.Encode(request),
            ReplicationWire.MaximumPayload, cancellationToken).ConfigureAwait(false);

        (byte kind, byte[] bytes) = await BranchFraming.ReadAsync(
            connection,
            ReplicationWire.MaximumPayload,
            LanEndpoints.ReplicationExchangeTimeout,
            cancellationToken).ConfigureAwait(false);

        // Any reply other than a decodable verdict, including a refusal frame, becomes
        // `Unavailable` with no names and zero counters. A caller cannot tell a coordinator's
        // refusal from an unreadable reply.
        return kind == (byte)ReplicationMessageKind.HeldOrderClaimVerdict
            && HeldOrderClaimWire.TryDecodeVerdict(bytes, out ClaimOutcome outcome)
            ? outcome
            : new ClaimOutcome(ClaimVerdict.CoordinatorUnreachable, null, null, 0L, 0L);
    }

    /// <summary>Answers a held-order claim from <paramref name="registry"/>.</summary>
    /// <remarks>
    /// A role that may not arbitrate, or a missing registry, refuses rather than answering.
    /// </remarks>
    public static async Task<ReplicationServeVerdict> ServeHeldOrderClaimAsync(
        PeerConnection connection,
        byte[] payload,
        IClaimRegistry registry,
        ReplicationServingRole serving,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);

        if (connection.Peer is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotPaired, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotPaired;
        }

        // A missing registry is answered the same way as a role that may not arbitrate. Both
        // checks come before the decode, so an arbiter that cannot answer never parses the claim.
        if (!serving.MayArbitrate || registry is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotCoordinator, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotCoordinator;
        }

        if (!HeldOrderClaimWire.TryDecodeRequest(payload, out ClaimRequest request))
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unreadable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnreadable;
        }

        // `registry.Claim` runs only after pairing, role and decode have all passed, so a refused
        // or unreadable claim never reaches the registry.
        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.HeldOrderClaimVerdict,
            HeldOrderClaimWire.Encode(registry.Claim(request)), ReplicationWire.MaximumPayload,
            cancellationToken).ConfigureAwait(false);
        return ReplicationServeVerdict.Served;
    }

    /// <summary>Asks <paramref name="connection"/>'s coordinator for its revocation list for <paramref name="branchUid"/> and checks the answer by name.</summary>
    /// <remarks>
    /// Any refusal, any reply this build cannot open, and a list that names a different branch all answer
    /// <see langword="null"/>.
    /// </remarks>
    public static async Task<IReadOnlyList<RevokedDevice>?> FetchRevocationsAsync(
        PeerConnection connection, Guid branchUid, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The branch is sent in the request and is checked again in the reply below, so a reply
        // that names a different branch is discarded.
        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.RevocationListRequest, RevocationWire.EncodeRequest(branchUid),
            ReplicationWire.MaximumPayload, cancellationToken).ConfigureAwait(false);

        (byte kind, byte[] bytes) = await BranchFraming.ReadAsync(
            connection,
            ReplicationWire.MaximumPayload,
            LanEndpoints.ReplicationExchangeTimeout,
            cancellationToken).ConfigureAwait(false);

        // The branch named inside the reply must equal the one asked about. A well-formed list for
        // another branch is discarded just like a refusal, so `null` never means "no revocations";
        // an empty list does.
        if (kind != (byte)ReplicationMessageKind.RevocationList
            || !RevocationWire.TryDecode(bytes, out Guid named, out IReadOnlyList<RevokedDevice> devices)
            || named != branchUid)
        {
            return null;
        }
        // An empty list here is a real answer meaning nothing is revoked, as opposed to the `null`
        // returned for a refusal.
        return devices;
    }

    /// <summary>Answers a revocation request from the coordinator's own list.</summary>
    /// <remarks>
    /// A list over 1,024 entries is refused rather than spread across replies.
    /// </remarks>
    public static async Task<ReplicationServeVerdict> ServeRevocationsAsync(
        PeerConnection connection,
        byte[] payload,
        Func<Guid, IReadOnlyList<RevokedDevice>> read,
        ReplicationServingRole serving,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);

        if (connection.Peer is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotPaired, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotPaired;
        }

        // A missing reader is refused as `NotCoordinator` and not as `Unavailable`, the same as a
        // role that may not arbitrate. A requester cannot tell the two apart.
        if (!serving.MayArbitrate || read is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotCoordinator, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotCoordinator;
        }

        if (!RevocationWire.TryDecodeRequest(payload, out Guid branchUid))
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unreadable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnreadable;
        }

        IReadOnlyList<RevokedDevice> devices = read(branchUid);
        // The limit is 1,024 entries. A list of exactly 1,024 is still sent, and 1,025 or more is
        // refused as `Unavailable`. There is no paging, so a requester sees such a branch exactly
        // as it sees a refusal.
        if (devices.Count > 1024)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unavailable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnavailable;
        }

        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.RevocationList,
            RevocationWire.Encode(branchUid, devices), ReplicationWire.MaximumPayload,
            cancellationToken).ConfigureAwait(false);
        return ReplicationServeVerdict.Served;
    }

    /// <summary>Asks <paramref name="connection"/>'s coordinator for its identity under <paramref name="branchUid"/>.</summary>
    public static async Task<MasterIdentity?> FetchMasterIdentityAsync(
        PeerConnection connection, Guid branchUid, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.MasterIdentityRequest, MasterIdentityWire.EncodeRequest(branchUid),
            ReplicationWire.MaximumPayload, cancellationToken).ConfigureAwait(false);

        (byte kind, byte[] bytes) = await BranchFraming.ReadAsync(
            connection,
            2_097_152,
            LanEndpoints.ReplicationExchangeTimeout,
            cancellationToken).ConfigureAwait(false);

        if (kind != (byte)ReplicationMessageKind.MasterIdentity
            || !MasterIdentityWire.TryDecode(bytes, out MasterIdentity? identity)
            || identity is null)
        {
            // Every refusal and every malformed reply is the same answer here.
            return null;
        }

        // The answer is taken only when it names the branch that was asked about: acting on somebody else's
        // identity is worse than acting on none.
        return identity.BranchUid == branchUid ? identity : null;
    }

    /// <summary>Answers an identity request from the coordinator's own store.</summary>
    public static async Task<ReplicationServeVerdict> ServeMasterIdentityAsync(
        PeerConnection connection,
        byte[] payload,
        Func<Guid, CancellationToken, Task<MasterIdentity?>> read,
        ReplicationServingRole serving,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);

        if (connection.Peer is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotPaired, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotPaired;
        }

        // Both checks happen before the decode, so a till that is not the coordinator never parses
        // an identity request.
        if (!serving.MayArbitrate || read is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotCoordinator, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotCoordinator;
        }

        if (!MasterIdentityWire.TryDecodeRequest(payload, out Guid branchUid))
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unreadable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnreadable;
        }

        MasterIdentity? identity = await read(branchUid, cancellationToken).ConfigureAwait(false);
        byte[]? bytes;
        try
        {
            // Encoding happens before anything is written, so an identity that breaks the wire's
            // limits turns into a refusal and not a partly written frame. Only
            // `ArgumentOutOfRangeException` is caught, and any other exception propagates.
            bytes = identity is null ? null : MasterIdentityWire.Encode(identity);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A stored identity that no longer fits the wire's limits is the same situation as one the store
            // cannot produce at all: there is no honest answer to send.
            bytes = null;
        }

        if (bytes is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unavailable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnavailable;
        }

        // This uses the same 2,097,152-byte limit as the read in `FetchMasterIdentityAsync`. The
        // two must stay equal.
        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.MasterIdentity, bytes, 2_097_152,
            cancellationToken).ConfigureAwait(false);
        return ReplicationServeVerdict.Served;
    }

    /// <summary>Asks <paramref name="connection"/>'s coordinator for the branch keys that name it.</summary>
    public static async Task<BranchCredentialSet?> FetchCredentialsAsync(
        PeerConnection connection, Guid branchUid, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.CredentialRequest, BranchCredentialWire.EncodeRequest(branchUid),
            ReplicationWire.MaximumPayload, cancellationToken).ConfigureAwait(false);

        (byte kind, byte[] bytes) = await BranchFraming.ReadAsync(
            connection,
            1_048_576,
            LanEndpoints.ReplicationExchangeTimeout,
            cancellationToken).ConfigureAwait(false);

        if (kind != (byte)ReplicationMessageKind.Credentials
            || !BranchCredentialWire.TryDecode(bytes, out BranchCredentialSet? set)
            || set is null)
        {
            // Every refusal and every malformed reply is the same answer here, as in `FetchMasterIdentityAsync`.
            return null;
        }

        // Taken only when the set names the branch that was asked about, because acting on the wrong set is
        // worse than acting on none — the same reasoning `FetchMasterIdentityAsync` applies to an identity.
        return set.BranchUid == branchUid ? set : null;
    }

    /// <summary>Answers a credential request from the coordinator's own store.</summary>
    public static async Task<ReplicationServeVerdict> ServeCredentialsAsync(
        PeerConnection connection,
        byte[] payload,
        Func<Guid, CancellationToken, Task<BranchCredentialSet?>> read,
        ReplicationServingRole serving,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);

        if (connection.Peer is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotPaired, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotPaired;
        }

        // Both checks happen before the decode, so a till that is not the coordinator never parses
        // a credential request.
        if (!serving.MayArbitrate || read is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotCoordinator, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotCoordinator;
        }

        if (!BranchCredentialWire.TryDecodeRequest(payload, out Guid branchUid))
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unreadable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnreadable;
        }

        BranchCredentialSet? set = await read(branchUid, cancellationToken).ConfigureAwait(false);
        byte[]? bytes;
        try
        {
            // Encoding happens up front for the same reason as the identity path: an oversized set
            // becomes an `Unavailable` refusal before any bytes are sent.
            bytes = set is null ? null : BranchCredentialWire.Encode(set);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A stored set that no longer fits the wire's limits is the same situation as one the source
            // cannot produce at all: there is no honest answer to send.
            bytes = null;
        }

        if (bytes is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unavailable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnavailable;
        }

        // This uses the same 1,048,576-byte limit as the read in `FetchCredentialsAsync`. The two
        // must stay equal.
        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.Credentials, bytes, 1_048_576,
            cancellationToken).ConfigureAwait(false);
        return ReplicationServeVerdict.Served;
    }

    /// <summary>Reports <paramref name="version"/> to the coordinator on <paramref name="connection"/> over the framed exchange.</summary>
    /// <returns><see langword="true"/> when <paramref name="version"/> is representable and the acknowledgement arrived.</returns>
    public static async Task<bool> ReportVersionAsync(
        PeerConnection connection,
        string version,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // A version that the wire cannot represent is reported as `false` without contacting the
        // peer, so `false` covers both "not sent" and "not acknowledged".
        if (!PeerVersionWire.TryEncode(version, out byte[]? bytes))
        {
            return false;
        }

        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.PeerVersionReport, bytes, ReplicationWire.MaximumPayload, cancellationToken)
            .ConfigureAwait(false);

        (byte kind, byte[] ack) = await BranchFraming.ReadAsync(
            connection, 1, LanEndpoints.ReplicationExchangeTimeout, cancellationToken).ConfigureAwait(false);

        return kind == (byte)ReplicationMessageKind.PeerVersionAck && PeerVersionWire.IsAck(ack);
    }

    /// <summary>Records the version a peer reported over <paramref name="connection"/>.</summary>
    /// <remarks>
    /// The <see cref="PeerIdentity"/> handed to <paramref name="record"/> is the one the secure channel
    /// authenticated, never anything a payload could claim — which is what keeps a paired peer from
    /// reporting a version for somebody else.
    /// </remarks>
    public static async Task<ReplicationServeVerdict> ServePeerVersionAsync(
        PeerConnection connection,
        byte[] payload,
        Func<PeerIdentity, string, CancellationToken, Task<bool>> record,
        ReplicationServingRole serving,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);

        // The same ordering discipline as every `Serve…Async` above: the paired-identity check comes before
        // anything is decoded, so a stranger reaches no code path that belongs to the authenticated exchange.
        PeerIdentity? peer = connection.Peer;
        if (peer is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotPaired, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotPaired;
        }

        // Role and recorder presence are checked before the version is decoded, in the same order
        // as the other coordinator-only answers.
        if (!serving.MayArbitrate || record is null)
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotCoordinator, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotCoordinator;
        }

        if (!PeerVersionWire.TryDecode(payload, out string version))
        {
            await RefuseAsync(
                connection, ReplicationRefusal.Unreadable, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedUnreadable;
        }

        // A `false` from `record` is answered as `NotPaired`. The recording side decides whether
        // the authenticated peer is one it still accepts, and this layer reports that outcome as a
        // pairing refusal.
        if (!await record(peer, version, cancellationToken).ConfigureAwait(false))
        {
            await RefuseAsync(
                connection, ReplicationRefusal.NotPaired, cancellationToken).ConfigureAwait(false);
            return ReplicationServeVerdict.RefusedNotPaired;
        }

        // The acknowledgement is written with a one-byte limit, matching the one-byte read limit
        // in `ReportVersionAsync`. Growing the ack means changing both limits together.
        await BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.PeerVersionAck, PeerVersionWire.EncodeAck(),
            1, cancellationToken).ConfigureAwait(false);
        return ReplicationServeVerdict.Served;
    }

    /// <summary>
    /// Every refusal is a framed `Refusal` message written with the replication payload limit. This
    /// is the shape that each `Request…Async` method decodes as the peer's reason.
    /// </summary>
    private static Task RefuseAsync(
        PeerConnection connection, ReplicationRefusal refusal, CancellationToken cancellationToken)
    {
        return BranchFraming.WriteAsync(
            connection, (byte)ReplicationMessageKind.Refusal, ReplicationWire.Encode(refusal),
            ReplicationWire.MaximumPayload, cancellationToken);
    }
}
