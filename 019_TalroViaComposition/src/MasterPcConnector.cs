/*
 * Drives a till's pairing with a Master PC: it owns at most one UDP listener, lists the Master PCs
 * that listener has heard, probes a typed address through it, and joins a chosen Master with a
 * pairing code. ListenAsync has to succeed before Found or FindAtAddressAsync can return anything
 * useful, and StopListeningAsync disposes and clears that listener. ConnectAsync first checks the
 * code and port locally, then runs the branch join with a licence judge tied to the chosen device.
 * It rejects an invalid licence before looking at the join verdict, and only then hands a
 * successful join to the settle delegate. The listening field is the only state that changes
 * between calls.
 */
using TalroVia.Adapters.Lan;
using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;

namespace TalroVia.Composition;

/// <summary>
/// The pairing-time road the till presses: listens for Master PCs, probes a typed address, and joins a chosen Master with a
/// pairing code.
/// <para>
/// Listening is this class's, not the host's: an attempt starts it if nothing is listening and stops it on the way out.
/// </para>
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.ReplicationTransport)]
internal sealed class MasterPcConnector : IMasterPcConnector
{
    /// <summary>
    /// Called only when no listener is held, producing a fresh listener for each start attempt.
    /// </summary>
    private readonly Func<UdpPeerDiscovery> newListener;
    private readonly BranchJoin join;
    /// <summary>
    /// Receives the relay, the device id of the Master being judged, and the binding bytes;
    /// ConnectAsync fixes the device id to the chosen Master.
    /// </summary>
    private readonly Func<MasterLicenceRelay, Guid, byte[], MasterLicenceJudgement> judge;
    /// <summary>
    /// Returns true when settlement completed; false turns a successful join into
    /// PreparingIncomplete.
    /// </summary>
    private readonly Func<MasterPcSettlement, CancellationToken, Task<bool>> settle;
    private readonly IClock clock;

    /// <summary>
    /// Set only after a successful start and cleared by StopListeningAsync, so non-null means a
    /// live listener.
    /// </summary>
    private UdpPeerDiscovery? listening;

    public MasterPcConnector(
        Func<UdpPeerDiscovery> newListener,
        BranchJoin join,
        Func<MasterLicenceRelay, Guid, byte[], MasterLicenceJudgement> judge,
        Func<MasterPcSettlement, CancellationToken, Task<bool>> settle,
        IClock clock)
    {
        this.newListener = newListener ?? throw new ArgumentNullException(nameof(newListener));
        this.join = join ?? throw new ArgumentNullException(nameof(join));
        this.judge = judge ?? throw new ArgumentNullException(nameof(judge));
        this.settle = settle ?? throw new ArgumentNullException(nameof(settle));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <inheritdoc/>
    public async Task<DiscoveryStartVerdict> ListenAsync(CancellationToken cancellationToken = default)
    {
        // A repeated call while listening reports Started and creates no second listener.
        if (listening is not null)
        {
            return DiscoveryStartVerdict.Started;
        }

        UdpPeerDiscovery discovery = newListener();
        DiscoveryStartVerdict verdict = await discovery.StartListeningAsync(cancellationToken).ConfigureAwait(false);
        if (verdict == DiscoveryStartVerdict.Started)
        {
            listening = discovery;
        }
        else
        {
            // A listener that failed to start is disposed and never stored, so the next call tries
            // again with a new one.
            await discovery.DisposeAsync().ConfigureAwait(false);
        }

        return verdict;
    }

    /// <inheritdoc/>
    public IReadOnlyList<MasterPcFound> Found()
    {
        UdpPeerDiscovery? discovery = listening;
        if (discovery is null)
        {
            // Not listening yields an empty list rather than null.
            return Array.Empty<MasterPcFound>();
        }

        var found = new List<MasterPcFound>();
        // The clock's current UTC time is passed to MasterPcs, and each heard Master becomes an
        // UnpairedPeer plus its shop name and install epoch.
        found.AddRange(discovery.MasterPcs(clock.SystemUtc).Select(heard => new MasterPcFound(
            new UnpairedPeer(
                heard.Peer.Advertisement.DeviceUid,
                heard.Peer.Advertisement.BranchUid,
                heard.Peer.Advertisement.Ordinal,
                heard.Peer.Advertisement.Name,
                heard.Peer.Address,
                heard.Peer.Advertisement.ChannelPort),
            heard.MasterPc.ShopName,
            heard.Peer.Advertisement.InstallEpoch)));
        return found;
    }

    /// <inheritdoc/>
    public Task<ManualAddressResult> FindAtAddressAsync(string address, CancellationToken cancellationToken = default)
    {
        // Without a listener the answer cannot be read, so the probe reports that nothing listens.
        UdpPeerDiscovery? discovery = listening;
        // The probe through the listener passes no expected branch.
        return discovery is null
            ? Task.FromResult(new ManualAddressResult(ManualAddressVerdict.CannotListen, string.Empty, null, null, null))
            : discovery.ProbeAsync(address, expectedBranch: null, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<MasterPcConnectOutcome> ConnectAsync(
        MasterPcFound master,
        string typedCode,
        IProgress<MasterPcConnectStage>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(master);
        ArgumentNullException.ThrowIfNull(typedCode);

        // The join receives the canonical form, not the typed text; a code that fails to parse
        // returns CodeMalformed without touching the network.
        if (!PairingCode.TryParse(typedCode.AsSpan(), out string? canonical) || canonical is null)
        {
            return new MasterPcConnectOutcome(MasterPcConnectResult.CodeMalformed, null);
        }

        // A port of 0 or below, for example from an advertisement without a channel port, reports
        // Unreachable before any join is attempted.
        if (master.Peer.Port < 1)
        {
            return new MasterPcConnectOutcome(MasterPcConnectResult.Unreachable, null);
        }

        // The lambda binds master.Peer.DeviceUid, so the relay is judged against the Master the
        // user chose and not against whoever answered.
        BranchJoin.MasterJoin joined =
            await join.JoinMasterAsync(
                master.Peer,
                canonical,
                (r, binding) => judge(r, master.Peer.DeviceUid, binding),
                stage => progress?.Report(stage),
                cancellationToken).ConfigureAwait(false);

        // This Master's licence is checked BEFORE any of its answer is trusted — before settlement, before a card is shown.
        if (joined.Licence is { IsValid: false } rejected)
        {
            // Checked before the join verdict, so even a Joined outcome reports NotValidLicence
            // when the licence is invalid; a null Licence passes this check.
            return new MasterPcConnectOutcome(MasterPcConnectResult.NotValidLicence, rejected.Verdict);
        }

        if (joined.Join.Verdict != BranchJoinVerdict.Joined)
        {
            // Every verdict other than Joined goes through Map, and the licence verdict is not
            // reported.
            return new MasterPcConnectOutcome(Map(joined.Join), null);
        }

        // Only a Joined result with no rejected licence reaches settlement, which receives the
        // chosen Master, the relay and the Master binding.
        bool swallowed = await settle(new MasterPcSettlement(master, joined.Relay, joined.MasterBinding), cancellationToken).ConfigureAwait(false);
        return new MasterPcConnectOutcome(
            swallowed ? MasterPcConnectResult.Connected : MasterPcConnectResult.PreparingIncomplete,
            null);
    }

    /// <inheritdoc/>
    public async ValueTask StopListeningAsync()
    {
        UdpPeerDiscovery? discovery = listening;
        if (discovery is not null)
        {
            // Cleared before the awaited dispose, so calls made during disposal already see no
            // listener.
            listening = null;
            await discovery.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Several join verdicts collapse into one result; for example Failed and unknown verdicts
    /// both read as Unreachable.
    /// </summary>
    private static MasterPcConnectResult Map(BranchJoinOutcome outcome) => outcome.Verdict switch
    {
        BranchJoinVerdict.Unreachable => MasterPcConnectResult.Unreachable,
        BranchJoinVerdict.ThisMachineCannotPair => MasterPcConnectResult.CannotPair,
        BranchJoinVerdict.CodeMalformed => MasterPcConnectResult.CodeMalformed,
        BranchJoinVerdict.Refused => outcome.Refusal switch
        {
            PairingVerdict.RefusedCodeWrong => MasterPcConnectResult.CodeWrong,
            PairingVerdict.RefusedExpired => MasterPcConnectResult.CodeExpired,
            PairingVerdict.RefusedTooManyAttempts => MasterPcConnectResult.TooManyTries,
            PairingVerdict.RefusedNotOffered => MasterPcConnectResult.NoCodeShown,
            PairingVerdict.RefusedAlreadyPaired => MasterPcConnectResult.AlreadyPaired,
            PairingVerdict.RefusedMasterUnlicensed => MasterPcConnectResult.NotValidLicence,
            _ => MasterPcConnectResult.CannotPair,
        },
        _ => MasterPcConnectResult.Unreachable,
    };
}
