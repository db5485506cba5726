using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalroVia.Application.Network;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// One open, TLS-protected conversation with another computer of the branch network, as <see cref="MtlsChannel"/>
/// opened it: the stream the frames travel on, who the channel proved the other end to be, and the two certificates'
/// hashes the pairing proof binds to.
/// </summary>
/// <remarks>
/// <see cref="Peer"/> is null when the other end presented nothing this end's authority vouches for — an unpaired
/// computer, which may pair over the connection and nothing else. Disposing closes the stream and the socket.
/// </remarks>
public sealed class PeerConnection : IAsyncDisposable
{
    private readonly IDisposable? socket;
    private int disposed;

    internal PeerConnection(Stream stream, IDisposable? socket, PeerIdentity? peer,
        X509Certificate2? localCertificate, X509Certificate2? remoteCertificate, EndPoint? remoteEndPoint)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Stream = stream;
        this.socket = socket;
        Peer = peer;
        RemoteCertificate = remoteCertificate;
        RemoteEndPoint = remoteEndPoint;
        LocalCertificateHash = HashOf(localCertificate);
        RemoteCertificateHash = HashOf(remoteCertificate);
    }

    /// <summary>The protected stream every frame of this conversation is written to and read from.</summary>
    public Stream Stream { get; }

    /// <summary>Who the channel authenticated the other end as; null when it is not a paired member of this branch.</summary>
    public PeerIdentity? Peer { get; }

    /// <summary>The certificate the other end presented, if any.</summary>
    public X509Certificate2? RemoteCertificate { get; }

    /// <summary>Where the other end is.</summary>
    public EndPoint? RemoteEndPoint { get; }

    /// <summary>SHA-256 of the DER certificate this end presented; empty when it presented none.</summary>
    public byte[] LocalCertificateHash { get; }

    /// <summary>SHA-256 of the DER certificate the other end presented; empty when it presented none.</summary>
    public byte[] RemoteCertificateHash { get; }

    /// <summary>Closes the stream and the socket under it; a second call does nothing.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        await Stream.DisposeAsync().ConfigureAwait(false);
        socket?.Dispose();
    }

    // The same channel binding the pairing proof is computed over: SHA-256 of the DER bytes.
    private static byte[] HashOf(X509Certificate2? certificate) =>
        certificate is null ? [] : SHA256.HashData(certificate.RawData);
}
