using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Reads what this device can honestly know about the branch's devices.
///
/// It joins two things that agree on nothing else. The stored register
/// names the devices this branch trusts; listening answers which of
/// them are out there right now. Everything the reader does is pure over
/// those two inputs and a clock, so the rules are tested without a
/// socket.
///
/// It asserts no reachability. An entry with an address is simply a
/// device that announced within the window; it may have lost power a
/// second later.
/// </summary>
[EditionFeature(Feature.BranchNetworking)]
public sealed class BranchPresenceReader : IBranchPresenceQuery
{
    private readonly IBranchTopologyQuery directory;
    private readonly IPeerDiscovery? discovery;
    private readonly Func<DiscoveryStartVerdict?> verdict;
    private readonly IClock clock;

    public BranchPresenceReader(
        IBranchTopologyQuery directory,
        IPeerDiscovery? discovery,
        Func<DiscoveryStartVerdict?> verdict,
        IClock clock)
    {
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(verdict);
        ArgumentNullException.ThrowIfNull(clock);
        this.directory = directory;
        this.discovery = discovery;
        this.verdict = verdict;
        this.clock = clock;
    }

    public BranchPresence Read()
    {
        // One instant is read once and used for the whole snapshot, so the peers and the rows are
        // judged against the same clock reading.
        var now = clock.SystemUtc;
        // With no discovery service, every non-local row reads as not heard and the unpaired list
        // stays empty; the register is still listed.
        var alive = discovery?.Peers(now) ?? Array.Empty<DiscoveredPeer>();
        var byUid = new Dictionary<Guid, DiscoveredPeer>();
        foreach (var peer in alive)
        {
            // Two lines naming one uid are placed by ONE address only:
            // the last one heard.
            byUid[peer.Advertisement.DeviceUid] = peer;
        }

        // Every directory uid, this device's included, goes in here, so a register device that
        // announces itself is never also listed as unpaired.
        var seen = new HashSet<Guid>();
        var rows = new List<BranchPresenceRow>();
        foreach (var row in directory.Read())
        {
            seen.Add(row.DeviceUid);
            // This device is never matched against peers and never carries an address, even when
            // it hears its own announcement.
            if (row.IsThisDevice)
            {
                rows.Add(new BranchPresenceRow(row, DevicePresence.ThisDevice, null));
                continue;
            }
            rows.Add(byUid.TryGetValue(row.DeviceUid, out var peer)
                ? new BranchPresenceRow(row, DevicePresence.OnTheNetwork, peer.Address)
                : new BranchPresenceRow(row, DevicePresence.NotHeard, null));
        }

        var unpaired = new List<UnpairedPeer>();
        // The sort by ordinal, then uid, keeps the unpaired order stable between reads, whatever
        // order the peers arrive in; two peers that share an ordinal are still ordered.
        foreach (var peer in byUid.Values.OrderBy(p => p.Advertisement.Ordinal).ThenBy(p => p.Advertisement.DeviceUid))
        {
            if (seen.Contains(peer.Advertisement.DeviceUid))
            {
                continue;
            }
            unpaired.Add(new UnpairedPeer(
                peer.Advertisement.DeviceUid,
                peer.Advertisement.BranchUid,
                peer.Advertisement.Ordinal,
                peer.Advertisement.Name,
                peer.Address,
                peer.Advertisement.ChannelPort));
        }

        // The verdict is read at the end of the call, so each read reports the current discovery
        // start state.
        return new BranchPresence(verdict(), rows, unpaired);
    }
}
