using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using TalroVia.Adapters.Lan;
using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Network;

namespace TalroVia.Composition;

/// <summary>
/// This device's authenticated branch channel: the mutual-TLS listener its teammates dial, and the
/// dialler it uses to reach them. Both sides present this device's certificate, issued under the
/// branch's current authority, with the device's own private key; a peer is trusted only under that
/// authority and while not revoked.
/// </summary>
[EditionFeature(Feature.MultiBranchSync)]
internal sealed class BranchChannel : IAsyncDisposable
{
    private readonly DatastoreWriter writer;
    private readonly DeviceKeyPairStore keys;
    private readonly IScheduler scheduler;
    private readonly IClock clock;
    private readonly ILog log;
    private readonly CancellationTokenSource stopping = new();
    private TcpListener? listener;
    private Guid deviceUid;

    public BranchChannel(DatastoreWriter writer, DeviceKeyPairStore keys, IScheduler scheduler, IClock clock, ILog log)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        this.writer = writer;
        this.keys = keys;
        this.scheduler = scheduler;
        this.clock = clock;
        this.log = log;
    }

    /// <summary>Why the channel could not present itself; <see cref="BranchChannelRefusal.None"/> once it could.</summary>
    public BranchChannelRefusal Refusal { get; private set; }

    /// <summary>The port the listener is bound to; null until it listens.</summary>
    public int? BoundPort { get; private set; }

    /// <summary>
    /// Starts listening on <paramref name="port"/> for <paramref name="branch"/>: each connection that
    /// completes the handshake is handed to <paramref name="serve"/> and closed after it. Null when the
    /// device cannot present itself (see <see cref="Refusal"/>); otherwise Open, or Unreachable when
    /// the port cannot be bound.
    /// </summary>
    public async Task<ChannelVerdict?> StartAsync(
        Guid branch,
        Guid deviceUid,
        int port,
        Func<Guid, bool> isRevoked,
        Func<PeerConnection, CancellationToken, Task> serve,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(isRevoked);
        ArgumentNullException.ThrowIfNull(serve);
        this.deviceUid = deviceUid;
        var options = await OptionsAsync(branch, isRevoked, cancellationToken).ConfigureAwait(false);
        if (options is null)
        {
            return null;
        }

        var bound = new TcpListener(IPAddress.Any, port);
        try
        {
            bound.Start();
        }
        catch (SocketException error)
        {
            log.Write(LogLevel.Warning, MtlsChannel.LogArea, "channel_listen_failed",
                LogField.Number("port", port), LogField.Text("error", error.SocketErrorCode.ToString()));
            return ChannelVerdict.Unreachable;
        }

        listener = bound;
        BoundPort = ((IPEndPoint)bound.LocalEndpoint).Port;
        var token = stopping.Token;
        _ = scheduler.Run(_ => AcceptLoopAsync(bound, options, serve, token), token);
        return ChannelVerdict.Open;
    }

    /// <summary>
    /// Dials a teammate of <paramref name="branch"/> at <paramref name="endpoint"/>. Null when this
    /// device cannot present itself; otherwise the handshake's outcome.
    /// </summary>
    public async Task<ChannelOutcome?> ConnectAsync(
        NetworkEndpoint endpoint, Guid branch, Func<Guid, bool> isRevoked, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(isRevoked);
        var options = await OptionsAsync(branch, isRevoked, cancellationToken).ConfigureAwait(false);
        if (options is null)
        {
            return null;
        }

        return await MtlsChannel.ConnectAsync(endpoint.Host, endpoint.Port, options, clock, log, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Stops listening; connections being served end with their exchange.</summary>
    public ValueTask DisposeAsync()
    {
        stopping.Cancel();
        listener?.Stop();
        listener = null;
        BoundPort = null;
        stopping.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task AcceptLoopAsync(
        TcpListener bound, PeerChannelOptions options, Func<PeerConnection, CancellationToken, Task> serve,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient accepted;
            try
            {
                accepted = await bound.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            // Each connection is served on its own, so a slow peer does not hold up the next one.
            _ = scheduler.Run(async token =>
            {
                var outcome = await MtlsChannel.AcceptAsync(accepted, options, clock, log, token).ConfigureAwait(false);
                if (outcome.Connection is not { } connection)
                {
                    return;
                }

                await using (connection.ConfigureAwait(false))
                {
                    try
                    {
                        await serve(connection, token).ConfigureAwait(false);
                    }
                    catch (Exception error) when (error is IOException or OperationCanceledException)
                    {
                        log.Write(LogLevel.Info, MtlsChannel.LogArea, "channel_serve_ended",
                            LogField.Text("fault", error.GetType().Name));
                    }
                }
            }, cancellationToken);
        }
    }

    /// <summary>
    /// What this device presents for <paramref name="branch"/>: the branch's current authority, this
    /// device's issued certificate and its private key. Null, with <see cref="Refusal"/> saying which
    /// is missing, when any is.
    /// </summary>
    private async Task<PeerChannelOptions?> OptionsAsync(Guid branch, Func<Guid, bool> isRevoked, CancellationToken cancellationToken)
    {
        var (authority, issued) = await writer.Submit(
            connection =>
            {
                // Before the channel is started, this device is the one the registry holds as itself.
                var self = deviceUid != Guid.Empty ? deviceUid : new DeviceRegistry(connection).ReadSelf()?.Uid ?? Guid.Empty;
                return (new BranchAuthorityStore(connection).ReadCurrent(branch), new DeviceCertificateStore(connection).Read(self));
            },
            cancellationToken).ConfigureAwait(false);
        if (authority is null)
        {
            Refusal = BranchChannelRefusal.NoAuthority;
            return null;
        }

        if (keys.ProbePrivateKey() != DeviceKeyProbe.Readable)
        {
            Refusal = BranchChannelRefusal.NoDeviceKey;
            return null;
        }

        if (issued is null)
        {
            Refusal = BranchChannelRefusal.NoCertificate;
            return null;
        }

        using var key = keys.LoadPrivateKey();
        if (key is null)
        {
            Refusal = BranchChannelRefusal.NoPrivateKey;
            return null;
        }

        using var certificate = X509CertificateLoader.LoadCertificate(issued.Certificate);
        var own = certificate.CopyWithPrivateKey(key);
        Refusal = BranchChannelRefusal.None;
        return new PeerChannelOptions(branch, own, X509CertificateLoader.LoadCertificate(authority.Certificate), isRevoked);
    }
}
