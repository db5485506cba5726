using TalroVia.Application.Network;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// The pairing protocol, on the wire: a claim, answered by either a grant or a refusal.
/// </summary>
public static class PairingExchange
{
    /// <summary>
    /// Run the whole exchange from the joining branch's side. A <see cref="PairingVerdict.Granted"/> verdict comes with the
    /// grant; every other verdict comes alone.
    /// </summary>
    public static async Task<(PairingVerdict Verdict, PairingGrant? Grant)> RequestAsync(PeerConnection connection,
        PairingClaim claim, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(claim);
        // The claim goes out before any read; the answering side reads nothing else first, so this
        // order is the whole protocol.
        await WriteAsync(connection, PairingMessageKind.Claim, PairingWire.Encode(claim), cancellationToken)
            .ConfigureAwait(false);
        // One framed answer, capped at 16384 bytes like every pairing frame, and bounded by the
        // pairing timeout.
        var (answerKind, answerPayload) = await BranchFraming
            .ReadAsync(connection, 16384, LanEndpoints.PairingExchangeTimeout, cancellationToken)
            .ConfigureAwait(false);
        // A grant counts only when both the kind and the payload decode; a grant kind with an
        // undecodable body falls through.
        if ((PairingMessageKind)answerKind == PairingMessageKind.Grant && PairingWire.TryDecodeGrant(answerPayload, out var grant))
            return (PairingVerdict.Granted, grant);
        if ((PairingMessageKind)answerKind == PairingMessageKind.Refusal && PairingWire.TryDecodeRefusal(answerPayload, out var refusal))
            return (refusal, null);
        // Any other answer, including an unknown kind or an unreadable refusal, is reported as an
        // identity mismatch, never as accepted.
        return (PairingVerdict.RefusedCodeWrong, null);
    }

    /// <summary>
    /// Run the exchange from the answering branch's side. <paramref name="redeem"/> is handed the decoded claim and this
    /// connection's local certificate hash and decides the verdict; only an accepted decision with a grant puts a grant on
    /// the wire, everything else is answered with a refusal.
    /// </summary>
    public static async Task<PairingVerdict> ServeAsync(PeerConnection connection,
        PairingMessageKind kind, byte[] payload,
        Func<PairingClaim, byte[], CancellationToken, Task<PairingOutcome>> redeem,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(redeem);
        PairingClaim? claim = null;
        // A wrong kind, a failed decode or a null claim are all refused the same way, so redeem is
        // never called with a bad claim.
        if (kind != PairingMessageKind.Claim || !PairingWire.TryDecodeClaim(payload, out claim) || claim is null)
        {
            await WriteAsync(connection, PairingMessageKind.Refusal,
                    PairingWire.Encode(PairingVerdict.RefusedCodeWrong), cancellationToken).ConfigureAwait(false);
            return PairingVerdict.RefusedCodeWrong;
        }

        // The local certificate hash goes to redeem so the decision can be tied to the certificate
        // this connection presented.
        var outcome = await redeem(claim, connection.LocalCertificateHash, cancellationToken).ConfigureAwait(false);
        // An accepted verdict without a grant cannot be sent as a grant, so it goes out as a
        // refusal carrying Accepted; the caller still receives Accepted.
        if (outcome.Verdict == PairingVerdict.Granted && outcome.Grant is { } accepted)
            await WriteAsync(connection, PairingMessageKind.Grant,
                PairingWire.Encode(accepted), cancellationToken).ConfigureAwait(false);
        else
            await WriteAsync(connection, PairingMessageKind.Refusal,
                PairingWire.Encode(outcome.Verdict), cancellationToken).ConfigureAwait(false);
        return outcome.Verdict;
    }

    private static Task WriteAsync(PeerConnection connection, PairingMessageKind kind, byte[] payload,
        CancellationToken cancellationToken) =>
        BranchFraming.WriteAsync(connection, (byte)kind, payload, 16384, cancellationToken);
}
