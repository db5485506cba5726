using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Adapters.Lan;

/// <summary>Announces this computer on the LAN's broadcast address and keeps a short-lived directory of
/// whoever else is announcing — the adapter behind <see cref="IPeerDiscovery"/>.</summary>
public sealed class UdpPeerDiscovery : IPeerDiscovery, IAsyncDisposable, IManualAddressProbe, IIdentityClashWatch
{
    /// <summary>Diagnostics area for the discovery adapter.</summary>
    public const string LogArea = "adapters.lan.discovery";

    /// <summary>How long a probe waits for the asked address to answer.</summary>
    public static readonly TimeSpan ProbeWait = TimeSpan.FromSeconds(2.5);

    /// <summary>The shortest gap between two answers sent to the same address.</summary>
    public static readonly TimeSpan AnswerGap = TimeSpan.FromSeconds(1);

    private readonly IScheduler scheduler;
    private readonly IClock clock;
    private readonly ILog log;
    private readonly ConcurrentDictionary<Guid, DiscoveredPeer> peers = new();
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> lastHeard = new();
    private readonly ConcurrentDictionary<Guid, (MasterPcBeacon Beacon, DateTimeOffset HeardAt)> masterPcs = new();
    private readonly CancellationTokenSource stopping = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> answered = new(StringComparer.Ordinal);
    private readonly IdentityClashWatch clashWatch = new(
        LanEndpoints.PeerFreshness,
        maximumDevices: 256,
        maximumSightingsPerDevice: 8);

    private readonly int discoveryPort;
    private readonly Action<PeerNudge, IPAddress>? onNudge;
    private volatile MasterPcBeacon? masterPc;

    private UdpClient? socket;
    private Task? listening;
    private Task? beaconing;
    private CancellationTokenSource? running;
    private Guid selfUid;

    // The branch this computer announces; a nudge from another branch is ignored.
    private Guid selfBranchUid;
    private bool disposed;

    // The advertisement being announced, so a query can be answered in one sendto and without waiting for
    // the next periodic tick. Null only in the mode that deliberately never announces its own identity.
    private volatile PeerAdvertisement? selfAdvertisement;

    public UdpPeerDiscovery(
        IScheduler scheduler,
        IClock clock,
        ILog log,
        int discoveryPort = 47707,
        Action<PeerNudge, IPAddress>? onNudge = null)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        this.scheduler = scheduler;
        this.clock = clock;
        this.log = log;
        this.discoveryPort = discoveryPort;
        this.onNudge = onNudge;
    }

    /// <summary>The port the listener actually bound.</summary>
    public int BoundPort { get; private set; }

    /// <summary>Broadcasts one nudge to the subnet's broadcast address. Three identical datagrams cover a
    /// single dropped one.</summary>
    public async Task NudgeAsync(PeerNudge nudge, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(nudge);
        if (disposed)
        {
            return;
        }

        var client = socket;
        if (client is null)
        {
            return;
        }

        // Nudges are fixed at 46 bytes. If the encode fails, nothing is sent.
        var datagram = new byte[46];
        if (!nudge.TryEncode(datagram))
        {
            return;
        }

        var destination = new IPEndPoint(IPAddress.Broadcast, discoveryPort);
        // Three copies make up for one dropped datagram. Receivers therefore may see the same
        // nudge up to three times, and the handler has to tolerate repeats.
        for (var copy = 0; copy < 3; copy++)
        {
            await client.SendAsync(datagram.AsMemory(0, 46), destination, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>Opens the UDP discovery listener on the discovery port and starts announcing.</summary>
    public Task<DiscoveryStartVerdict> StartAsync(
        PeerAdvertisement self,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(self);
        ObjectDisposedException.ThrowIf(disposed, this);

        selfUid = self.DeviceUid;
        selfBranchUid = self.BranchUid;
        selfAdvertisement = self;
        // If Bind fails, no loop is started, and the listener and beacon tasks stay null for
        // DisposeAsync to skip.
        if (Bind() is { } failure)
        {
            return Task.FromResult(failure);
        }

        // One linked token lets either DisposeAsync, through stopping, or the caller's token stop
        // both loops. The linked source is never disposed, so it lives until the process ends.
        running = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token, cancellationToken);
        var token = running.Token;
        listening = scheduler.Run(_ => ListenAsync(token), token);
        beaconing = scheduler.Run(_ => BeaconAsync(self, token), token);
        log.Write(LogLevel.Info, LogArea, "discovery_started", LogField.Number("port", BoundPort));
        return Task.FromResult(DiscoveryStartVerdict.Started);
    }

    /// <summary>Opens the listener and nothing else: no self advertisement, so no beacon broadcasts this
    /// computer's identity.</summary>
    public Task<DiscoveryStartVerdict> StartListeningAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        // Clearing the identity here means a later StartAsync can switch modes. With
        // selfAdvertisement null, AnswerAsync stays silent to questions.
        selfUid = Guid.Empty;
        selfBranchUid = Guid.Empty;
        selfAdvertisement = null;
        if (Bind() is { } failure)
        {
            return Task.FromResult(failure);
        }

        running = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token, cancellationToken);
        var token = running.Token;
        listening = scheduler.Run(_ => ListenAsync(token), token);
        log.Write(LogLevel.Info, LogArea, "discovery_listening", LogField.Number("port", BoundPort));
        return Task.FromResult(DiscoveryStartVerdict.Started);
    }

    /// <summary>Publishes this POS's view of the portal machine for the beacon loop and the answers to
    /// carry (<see cref="MasterPcBeacon"/>). Pass null to stop.</summary>
    public void AnnounceMasterPc(MasterPcBeacon? beacon)
    {
        masterPc = beacon;
    }

    /// <summary>Portal machines heard recently, each joined to the advertisement of the peer that beaconed
    /// it, when both name the same branch; ordered by name.</summary>
    public IReadOnlyList<(DiscoveredPeer Peer, MasterPcBeacon MasterPc)> MasterPcs(DateTimeOffset asOf)
    {
        var found = new List<(DiscoveredPeer Peer, MasterPcBeacon MasterPc)>();
        foreach (var peer in Peers(asOf))
        {
            // The branch on the beacon must match the branch of the advertisement that carried it.
            // This keeps a beacon from one branch from being attached to a peer that now announces
            // another.
            if (masterPcs.TryGetValue(peer.Advertisement.DeviceUid, out var heard) &&
                asOf - heard.HeardAt <= LanEndpoints.PeerFreshness &&
                heard.Beacon.BranchUid == peer.Advertisement.BranchUid)
            {
                found.Add((peer, heard.Beacon));
            }
        }

        // The device id breaks ties between equal names, so the order stays stable when two peers
        // share a name.
        found.Sort(static (left, right) =>
        {
            var byName = string.CompareOrdinal(left.Peer.Advertisement.Name, right.Peer.Advertisement.Name);
            return byName != 0
                ? byName
                : left.Peer.Advertisement.DeviceUid.CompareTo(right.Peer.Advertisement.DeviceUid);
        });
        return found;
    }

    /// <summary>Deterministic entry point for tests: a beacon heard at a chosen moment.</summary>
    public void RecordMasterPc(MasterPcBeacon beacon, DateTimeOffset heardAt)
    {
        ArgumentNullException.ThrowIfNull(beacon);
        masterPcs[beacon.DeviceUid] = (beacon, heardAt);
    }

    private DiscoveryStartVerdict? Bind()
    {
        running?.Cancel();
        socket?.Dispose();
        socket = null;
        UdpClient? client = null;
        try
        {
            client = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress lets several processes on one computer bind the same discovery port and
            // all hear the broadcasts.
            client.Client.SetSocketOption(
                SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, discoveryPort));
            client.EnableBroadcast = true;
            socket = client;
            // BoundPort is read back from the socket instead of copied from discoveryPort, so a
            // port of 0 reports the port the system picked.
            BoundPort = ((IPEndPoint) client.Client.LocalEndPoint!).Port;
        }
        catch (SocketException failure)
        {
            client?.Dispose();
            log.Write(
                LogLevel.Warning,
                LogArea,
                "discovery_bind_failed",
                LogField.Number("port", discoveryPort),
                LogField.Number("socket_error", (int) failure.SocketErrorCode));
            // Only network-down and network-unreachable mean there is no network. Every other
            // socket error, address-in-use among them, is reported as PortUnavailable.
            return failure.SocketErrorCode is SocketError.NetworkDown or SocketError.NetworkUnreachable
                ? DiscoveryStartVerdict.NoNetwork
                : DiscoveryStartVerdict.PortUnavailable;
        }

        return null;
    }

    /// <summary>Peers heard within the freshness window, ordered by ordinal and then by device id.</summary>
    public IReadOnlyList<DiscoveredPeer> Peers(DateTimeOffset asOf)
    {
        // peers and lastHeard are two separate maps. An entry without a timestamp is skipped
        // rather than treated as fresh.
        var found = new List<DiscoveredPeer>(peers.Count);
        foreach (var (deviceUid, peer) in peers)
        {
            if (lastHeard.TryGetValue(deviceUid, out var heardAt) &&
                asOf - heardAt <= LanEndpoints.PeerFreshness)
            {
                found.Add(peer);
            }
        }

        found.Sort(static (left, right) =>
        {
            // Peers with equal ordinals fall back to device id order, so the list order is total
            // and repeatable.
            var byOrdinal = left.Advertisement.Ordinal.CompareTo(right.Advertisement.Ordinal);
            return byOrdinal != 0
                ? byOrdinal
                : left.Advertisement.DeviceUid.CompareTo(right.Advertisement.DeviceUid);
        });
        return found;
    }

    /// <summary>Deterministic entry point for tests: a peer heard at a chosen moment.</summary>
    public void Record(DiscoveredPeer peer, DateTimeOffset heardAt)
    {
        ArgumentNullException.ThrowIfNull(peer);
        peers[peer.Advertisement.DeviceUid] = peer;
        lastHeard[peer.Advertisement.DeviceUid] = heardAt;
    }

    /// <summary>Identities this window has seen acting as one another — the clash report
    /// (<see cref="IIdentityClashWatch"/>). See <see cref="IdentityClashWatch"/> for the threshold.</summary>
    public IReadOnlyList<IdentityClash> Clashes(DateTimeOffset asOf)
    {
        return clashWatch.Clashes(asOf);
    }

    /// <summary>True when the address is one this computer's own adapters hold. A computer's listener hears
    /// its own announcements back over loopback and over each NIC, so this is how the directory and the
    /// clash counter tell "this computer, heard back" from another one. The address set is re-read at most
    /// once per 30 s rather than per datagram.</summary>
    private volatile HashSet<string> thisComputer = new(StringComparer.Ordinal);
    private long thisComputerReadTicks;

    private bool IsThisComputer(IPAddress address)
    {
        if (IPAddress.IsLoopback(address))
        {
            // A datagram arriving over loopback can only have come from this computer.
            return true;
        }

        var now = clock.SystemUtc.UtcTicks;
        // Concurrent callers may both refresh the snapshot. Each builds a whole new set and swaps
        // the reference, so a reader never sees a half-filled set.
        if (now - Volatile.Read(ref thisComputerReadTicks) > TimeSpan.FromSeconds(30).Ticks)
        {
            var fresh = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                        fresh.Add(unicast.Address.ToString());
            }
            catch (System.Net.NetworkInformation.NetworkInformationException)
            {
                // Keeping the last good snapshot beats answering no: the caller treats "not this computer"
                // as evidence of a second computer.
                fresh = new HashSet<string>(thisComputer);
            }

            thisComputer = fresh;
            Volatile.Write(ref thisComputerReadTicks, now);
        }

        // Matching is done on the address text, so the same formatting must be used everywhere the
        // snapshot is compared.
        return thisComputer.Contains(address.ToString());
    }

    /// <summary>Answers a who-are-you question with this computer's advertisement, at most once per
    /// <see cref="AnswerGap"/> for the same address.</summary>
    private async Task AnswerAsync(IPEndPoint asker, CancellationToken cancellationToken)
    {
        try
        {
            var self = selfAdvertisement;
            var client = socket;
            if (self is null || client is null)
            {
                return;
            }

            var addressKey = asker.Address.ToString();
            var now = clock.SystemUtc;
            // Reading and then writing this entry is not atomic, but the listener loop is the only
            // caller, and it awaits each answer before the next receive.
            if (answered.TryGetValue(addressKey, out var lastAnswered) && now - lastAnswered < AnswerGap)
            {
                return;
            }

            // The rate-limit table is wiped once it holds more than 256 addresses, which bounds
            // its memory. After a wipe, any address can be answered again at once.
            if (answered.Count > 256)
            {
                answered.Clear();
            }

            // The stamp is written before sending, so a send that fails still counts against
            // AnswerGap for that address.
            answered[addressKey] = now;
            var datagram = new byte[115];
            var masterPcDatagram = new byte[103];
            if (self.TryEncode(datagram, out var length))
            {
                await client.SendAsync(datagram.AsMemory(0, length), asker, cancellationToken).ConfigureAwait(false);
            }

            // The answer carries what the beacon carries, when there is anything to ride, so the asker
            // needs no second round trip.
            var masterPcAnswered = masterPc;
            if (masterPcAnswered is not null && masterPcAnswered.TryEncode(masterPcDatagram, out var beaconLength))
            {
                await client.SendAsync(masterPcDatagram.AsMemory(0, beaconLength), asker, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (SocketException)
        {
            // UDP send errors are reported per destination, not for the socket as a whole.
        }
        catch (ObjectDisposedException)
        {
            // Shutdown closed the socket: there is no one left to answer.
        }
        catch (OperationCanceledException)
        {
            // Shutdown: a question that arrived during it just goes unanswered.
        }
    }

    /// <inheritdoc />
    /// <remarks>Parses the address, asks it who it is, and waits up to <see cref="ProbeWait"/> for its
    /// answer, then briefly for the portal machine beacon it carries.</remarks>
    public async Task<ManualAddressResult> ProbeAsync(
        string text,
        Guid? expectedBranch,
        CancellationToken cancellationToken = default)
    {
        if (!ManualMasterAddress.TryParse(text, out var parsed, out var problem) || parsed is null)
        {
            return new ManualAddressResult(ManualAddressVerdict.NotAnAddress, string.Empty, null, null, problem);
        }

        var client = socket;
        if (disposed || client is null)
        {
            return new ManualAddressResult(ManualAddressVerdict.CannotListen, parsed!.Host, null, null);
        }

        // A hostname resolves through one IPv4 lookup.
        var address = parsed!.Address;
        if (address is null)
        {
            try
            {
                var found = await Dns.GetHostAddressesAsync(parsed.Host, AddressFamily.InterNetwork, cancellationToken)
                    .ConfigureAwait(false);
                address = found.FirstOrDefault();
            }
            catch (SocketException)
            {
                address = null;
            }

            if (address is null)
            {
                return new ManualAddressResult(ManualAddressVerdict.NameNotFound, parsed.Host, null, null);
            }
        }

        var addressText = address.ToString();
        // Since loopback and every local NIC address count as this computer, typing one of this
        // computer's own addresses is refused before any datagram is sent.
        if (IsThisComputer(address))
        {
            // This computer's own listener hears its own announcements back, so asking itself proves nothing.
            return new ManualAddressResult(ManualAddressVerdict.NotAnAddress, addressText, null, null,
                ManualAddressProblem.NotAnotherComputer);
        }

        // Stamped on the system clock, the one the listener stamps discoveries with.
        var probeStarted = clock.SystemUtc;
        // The question is always sent as a full 256-byte buffer, whatever WhoAreYou writes into
        // it.
        var asked = new byte[256];
        WhoAreYou.TryEncode(asked);
        try
        {
            // Three sends give the same single-drop cover the beacon uses. Any socket error before
            // the wait counts as Silent.
            for (var send = 0; send < 3; send++)
            {
                await client.SendAsync(
                    asked.AsMemory(0, 256),
                    new IPEndPoint(address, discoveryPort),
                    cancellationToken).ConfigureAwait(false);
            }
        }
        catch (SocketException)
        {
            return new ManualAddressResult(ManualAddressVerdict.NothingAnswered, addressText, null, null);
        }
        catch (ObjectDisposedException)
        {
            // Shutdown closed the socket between the check above and this send.
            return new ManualAddressResult(ManualAddressVerdict.CannotListen, addressText, null, null);
        }

        DiscoveredPeer? answer = null;
        var deadline = probeStarted + ProbeWait;
        while (!cancellationToken.IsCancellationRequested)
        {
            // The listener records the answer, and this loop only polls the directory it fills,
            // every 100 ms. Because HeardFrom compares the stamp with probeStarted, a peer heard
            // before the asking does not end the wait early.
            answer = HeardFrom(addressText, probeStarted);
            if (answer is not null || clock.SystemUtc >= deadline)
            {
                break;
            }

            await scheduler.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
        }

        if (answer is null)
        {
            // Silence here covers both a missing answer within ProbeWait and a cancelled wait; a
            // cancelled probe is reported as Silent instead of throwing, unless the Delay itself
            // throws.
            return new ManualAddressResult(ManualAddressVerdict.NothingAnswered, addressText, null, null);
        }

        if (expectedBranch is { } branch && answer.Advertisement.BranchUid != branch)
        {
            return new ManualAddressResult(ManualAddressVerdict.AnotherShop, addressText, answer, null);
        }

        // The portal machine rides the answer, so a short wait on top of the listen already paid for.
        MasterPcBeacon? beacon = null;
        // The deadline is measured from now, not from probeStarted, so the 500 ms comes after
        // whatever part of ProbeWait the answer already used. For example, an answer at 2.4 s
        // gives a beacon cutoff near 2.9 s.
        var beaconDeadline = clock.SystemUtc + TimeSpan.FromMilliseconds(500);
        while (!cancellationToken.IsCancellationRequested)
        {
            // The beacon must be fresh since probeStarted and must name the same branch as the
            // answer. A beacon heard earlier, or one for another branch, leaves the probe at
            // NoMasterPc.
            if (masterPcs.TryGetValue(answer.Advertisement.DeviceUid, out var heard) &&
                heard.HeardAt >= probeStarted &&
                heard.Beacon.BranchUid == answer.Advertisement.BranchUid)
            {
                beacon = heard.Beacon;
                break;
            }

            if (clock.SystemUtc >= beaconDeadline)
            {
                break;
            }

            await scheduler.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
        }

        if (beacon is null)
        {
            return new ManualAddressResult(ManualAddressVerdict.NotTheMasterPc, addressText, answer, null);
        }

        // The result is rebuilt with PeerSource.ManualAddress and recorded again under the same
        // device id. That replaces the Announcement entry the listener stored, and it refreshes
        // lastHeard.
        var endpoint = new DiscoveredPeer(answer.Advertisement, addressText, PeerSource.ManualAddress);
        Record(endpoint, clock.SystemUtc);
        return new ManualAddressResult(ManualAddressVerdict.Found, addressText, endpoint, beacon);
    }

    /// <summary>The first directory entry whose announcement came from this address, heard since the probe
    /// asked — a peer already known from before the asking does not count as an answer to <i>this</i> asking.</summary>
    private DiscoveredPeer? HeardFrom(string address, DateTimeOffset since)
    {
        foreach (var (deviceUid, peer) in peers)
        {
            if (string.Equals(peer.Address, address, StringComparison.Ordinal) &&
                lastHeard.TryGetValue(deviceUid, out var heardAt) &&
                heardAt >= since)
            {
                return peer;
            }
        }

        return null;
    }

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var client = socket;
            if (client is null)
            {
                return;
            }

            UdpReceiveResult received;
            try
            {
                received = await client.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (SocketException)
            {
                // ICMP port-unreachable from an earlier send; the next receive is still valid.
                continue;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (WhoAreYou.IsQuestion(received.Buffer))
            {
                // The answer is awaited inside the receive loop, so datagrams queue in the socket
                // until both sends finish. AnswerAsync swallows its own send and cancellation
                // errors, so a failed answer does not stop the listener.
                await AnswerAsync(received.RemoteEndPoint, cancellationToken).ConfigureAwait(false);
                continue;
            }

            if (PeerNudge.TryDecode(received.Buffer, out var nudge) && nudge is not null)
            {
                Nudged(nudge, received.RemoteEndPoint.Address);
                continue;
            }

            if (MasterPcBeacon.TryDecode(received.Buffer, out var beacon) && beacon is not null)
            {
                // Keyed by the announcer's device id: one computer beaconing is one entry.
                if (beacon.DeviceUid == selfUid)
                {
                    continue;
                }

                // The system clock, consistently — the probe path reads the same one.
                masterPcs[beacon.DeviceUid] = (beacon, clock.SystemUtc);
                continue;
            }

            if (!PeerAdvertisement.TryDecode(received.Buffer, out var heard, out var refusal) || heard is null)
            {
                // A datagram that is plainly ours but from another protocol version says one thing in the
                // log: the address is right, the software isn't.
                if (refusal is PeerAdvertisementRefusal.PeerProtocolTooOld
                    or PeerAdvertisementRefusal.PeerProtocolTooNew)
                {
                    ReportProtocolMismatch(refusal, received.RemoteEndPoint.Address.ToString());
                }

                continue;
            }

            var heardFrom = received.RemoteEndPoint.Address;
            // The clash watch sees every decoded advertisement, including this computer's own
            // echoes, before the self filter below. It is told whether the sender address is
            // local, so an echo is not counted as a second computer.
            clashWatch.Note(heard, heardFrom.ToString(), clock.SystemUtc, selfUid, selfBranchUid,
                IsThisComputer(heardFrom));

            // This check runs after the clash note on purpose. Self advertisements are kept out of
            // the directory but still feed the clash watch.
            if (heard.DeviceUid == selfUid)
            {
                continue;
            }

            Record(new DiscoveredPeer(heard, heardFrom.ToString(), PeerSource.Broadcast), clock.SystemUtc);
        }
    }

    // Hands a nudge from another computer of this branch to the handler.
    private void Nudged(PeerNudge nudge, IPAddress from)
    {
        var handler = onNudge;
        // Nudges are ignored when they come from this computer, from another branch, or when no
        // handler is set. In listen-only mode selfBranchUid is Guid.Empty, so only nudges naming
        // that branch reach the handler.
        if (handler is null || nudge.DeviceUid == selfUid || nudge.BranchUid != selfBranchUid)
        {
            return;
        }

        try
        {
            // The handler runs on the listener loop, so a slow handler delays receiving.
            handler(nudge, from);
        }
        catch (Exception fault)
        {
            // The datagram is the sender's; a faulting reaction to it becomes a log line.
            log.Write(LogLevel.Error, LogArea, "discovery_nudge_failed", LogField.Text("fault", fault.GetType().Name));
        }
    }

    private async Task BeaconAsync(PeerAdvertisement self, CancellationToken cancellationToken)
    {
        var datagram = new byte[115];
        var masterPcDatagram = new byte[103];
        // If the advertisement does not fit in 115 bytes, the beacon loop ends at once and this
        // computer never announces. Answers to questions try the same encode, so they fail the
        // same way.
        if (!self.TryEncode(datagram, out var length))
        {
            return;
        }

        var broadcast = new IPEndPoint(IPAddress.Broadcast, discoveryPort);
        while (!cancellationToken.IsCancellationRequested)
        {
            var client = socket;
            if (client is null)
            {
                return;
            }

            try
            {
                // Three copies in a row, so one dropped datagram does not blind a whole announce interval.
                for (var copy = 0; copy < 3; copy++)
                {
                    await client.SendAsync(datagram.AsMemory(0, length), broadcast, cancellationToken)
                        .ConfigureAwait(false);
                }

                // The beacon is read once per cycle, so a change from AnnounceMasterPc takes
                // effect on the next interval.
                var masterPcCopy = masterPc;
                if (masterPcCopy is not null && masterPcCopy.TryEncode(masterPcDatagram, out var masterPcLength))
                {
                    for (var copy = 0; copy < 3; copy++)
                    {
                        await client.SendAsync(masterPcDatagram.AsMemory(0, masterPcLength), broadcast, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown: the discovery surface ends with its owner.
                return;
            }
            catch (SocketException)
            {
                // No network is not a fault: the announcement resumes when one comes back.
            }
            catch (ObjectDisposedException)
            {
                // Shutdown closed the socket between the check and the send.
                return;
            }

            try
            {
                await scheduler.Delay(LanEndpoints.AdvertisementInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set before cancelling, so public calls made during shutdown return early
        // instead of using the closing socket.
        disposed = true;
        await stopping.CancelAsync().ConfigureAwait(false);
        // Closing the socket is what ends the listener and aborts any send in flight.
        socket?.Dispose();
        socket = null;

        // Both loops are awaited before the token source is disposed, so neither one reads a
        // disposed token. Faults other than cancellation are thrown to the caller of DisposeAsync.
        foreach (var pass in new[] { listening, beaconing })
        {
            if (pass is not null)
            {
                try
                {
                    await pass.ConfigureAwait(false);
                }
                catch (OperationCanceledException expected)
                {
                    _ = expected;
                }
            }
        }

        stopping.Dispose();
    }

    // Names the address and the direction of the mismatch, so the log says which computer runs another build.
    private void ReportProtocolMismatch(PeerAdvertisementRefusal refusal, string address)
    {
        log.Write(
            LogLevel.Warning,
            LogArea,
            "peer_protocol_mismatch",
            LogField.Text("address", address),
            LogField.Text("direction", refusal.ToString()),
            LogField.Number("this_build_speaks", 2));
    }
}
