using TalroVia.Application.Network;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// Writes and reads one <see cref="BranchFrame"/> — a kind octet, a four-octet big-endian body length, the body —
/// on a <see cref="PeerConnection"/>.
/// </summary>
/// <remarks>
/// A header this build cannot accept (kind zero, or a length above the caller's bound) is read as kind zero with an
/// empty body and the body is never read, so a hostile length never sizes a buffer; zero matches no message kind,
/// and every caller already answers an unknown kind as unreadable. A read that runs past its timeout, or a peer
/// that closes mid-frame, throws.
/// </remarks>
public static class BranchFraming
{
    /// <summary>Writes one frame and flushes it.</summary>
    public static async Task WriteAsync(PeerConnection connection, byte kind, byte[] payload, int maximumPayload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(payload);
        var frame = new byte[BranchFrame.HeaderLength + payload.Length];
        BranchFrame.WriteHeader(frame, kind, payload.Length, maximumPayload);
        payload.CopyTo(frame, BranchFrame.HeaderLength);
        await connection.Stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await connection.Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads one frame whose body is at most <paramref name="maximumPayload"/> octets, within <paramref name="timeout"/>.</summary>
    public static async Task<(byte Kind, byte[] Payload)> ReadAsync(PeerConnection connection, int maximumPayload,
        TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(timeout);

        var header = new byte[BranchFrame.HeaderLength];
        await connection.Stream.ReadExactlyAsync(header, bounded.Token).ConfigureAwait(false);
        if (!BranchFrame.TryReadHeader(header, maximumPayload, out var kind, out var length))
        {
            return (0, []);
        }

        var payload = new byte[length];
        await connection.Stream.ReadExactlyAsync(payload, bounded.Token).ConfigureAwait(false);
        return (kind, payload);
    }
}
