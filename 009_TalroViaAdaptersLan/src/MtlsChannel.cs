using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// Opens the mutually authenticated TLS channel two computers of a branch talk over, from either end: each end
/// presents its own certificate from <see cref="PeerChannelOptions"/> and judges the other's against its pinned
/// authority with <see cref="PeerChannelOptions.Judge"/>.
/// </summary>
/// <remarks>
/// TLS itself accepts any certificate; the judgement is this channel's own, made once the handshake is over, at the
/// clock's instant. A judged peer is the connection's <see cref="PeerConnection.Peer"/>. An end with no authority yet
/// (not paired) opens the channel with no peer, which is enough to pair and refused for everything else; a dialling
/// end that has an authority refuses a server its authority does not vouch for.
/// </remarks>
public static class MtlsChannel
{
    /// <summary>Diagnostics area for the channel.</summary>
    public const string LogArea = "adapters.lan.channel";

    /// <summary>Dials <paramref name="address"/>:<paramref name="port"/> and runs the client side of the handshake.</summary>
    public static async Task<ChannelOutcome> ConnectAsync(string address, int port, PeerChannelOptions options,
        IClock clock, ILog log, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(address);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);

        var client = new TcpClient();
        try
        {
            using var dialling = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            dialling.CancelAfter(LanEndpoints.ConnectTimeout);
            await client.ConnectAsync(address, port, dialling.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            client.Dispose();
            log.Write(LogLevel.Info, LogArea, "channel_unreachable", LogField.Number("port", port));
            return new ChannelOutcome(ChannelVerdict.Unreachable, null);
        }

        X509Certificate2? presented = null;
        var tls = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
        try
        {
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            handshake.CancelAfter(LanEndpoints.HandshakeTimeout);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = address,
                ClientCertificates = options.OwnCertificateCollection,
                LocalCertificateSelectionCallback = (_, _, _, _, _) => options.OwnCertificate!,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                {
                    presented = certificate is null ? null : new X509Certificate2(certificate);
                    // A server must present something to be judged at all.
                    return presented is not null;
                },
            }, handshake.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is AuthenticationException or IOException or OperationCanceledException
            && !cancellationToken.IsCancellationRequested)
        {
            await tls.DisposeAsync().ConfigureAwait(false);
            client.Dispose();
            log.Write(LogLevel.Warning, LogArea, "channel_handshake_failed", LogField.Text("fault", e.GetType().Name));
            return new ChannelOutcome(ChannelVerdict.HandshakeFailed, null);
        }

        var verdict = options.Judge(presented, clock.SystemUtc, out var identity);
        // Only an end that holds an authority has something to refuse the server by; an unpaired end goes on
        // without a peer, to pair.
        if (verdict != PeerTrustVerdict.Trusted && options.Authority is not null)
        {
            await tls.DisposeAsync().ConfigureAwait(false);
            client.Dispose();
            log.Write(LogLevel.Warning, LogArea, "channel_untrusted", LogField.Text("verdict", PeerTrustPolicy.ToLogValue(verdict)));
            return new ChannelOutcome(ChannelVerdict.Untrusted, null);
        }

        return new ChannelOutcome(ChannelVerdict.Open, new PeerConnection(
            tls, client, verdict == PeerTrustVerdict.Trusted ? identity : null,
            options.OwnCertificate, presented, client.Client.RemoteEndPoint));
    }

    /// <summary>Runs the server side of the handshake on a socket a listener accepted.</summary>
    /// <remarks>
    /// The server needs its own certificate to speak TLS at all. A client the authority does not vouch for (none
    /// presented, another branch, revoked) still gets an open channel, with no peer: the exchanges behind it refuse
    /// it as not paired, and pairing decides for itself.
    /// </remarks>
    public static async Task<ChannelOutcome> AcceptAsync(TcpClient accepted, PeerChannelOptions options,
        IClock clock, ILog log, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(accepted);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);

        if (options.OwnCertificate is null)
        {
            accepted.Dispose();
            log.Write(LogLevel.Warning, LogArea, "channel_no_certificate");
            return new ChannelOutcome(ChannelVerdict.HandshakeFailed, null);
        }

        X509Certificate2? presented = null;
        var tls = new SslStream(accepted.GetStream(), leaveInnerStreamOpen: false);
        try
        {
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            handshake.CancelAfter(LanEndpoints.HandshakeTimeout);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = options.OwnCertificate,
                ClientCertificateRequired = true,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                {
                    presented = certificate is null ? null : new X509Certificate2(certificate);
                    return true;
                },
            }, handshake.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is AuthenticationException or IOException or OperationCanceledException
            && !cancellationToken.IsCancellationRequested)
        {
            await tls.DisposeAsync().ConfigureAwait(false);
            accepted.Dispose();
            log.Write(LogLevel.Warning, LogArea, "channel_handshake_failed", LogField.Text("fault", e.GetType().Name));
            return new ChannelOutcome(ChannelVerdict.HandshakeFailed, null);
        }

        var verdict = options.Judge(presented, clock.SystemUtc, out var identity);
        return new ChannelOutcome(ChannelVerdict.Open, new PeerConnection(
            tls, accepted, verdict == PeerTrustVerdict.Trusted ? identity : null,
            options.OwnCertificate, presented, accepted.Client.RemoteEndPoint));
    }
}
