using TalroVia.Application.Network;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>The result of asking the floor who runs attendance for this branch: the device that proved it, and what asking
/// cost. It is evidence, not connection state.</summary>
/// <param name="DeviceUid">The device that proved the claim. <c>null</c> when nobody heard proved it.</param>
/// <param name="Asked">How many devices were asked.</param>
/// <param name="Forgeries">How many answers were judged forged.</param>
[EditionFeature(Feature.ReplicationTransport)]
public readonly record struct CoordinatorProof(System.Guid? DeviceUid, int Asked, int Forgeries)
{
    /// <summary>The unproved floor: nobody heard gave evidence.</summary>
    public static CoordinatorProof None
    {
        // Only a getter with no initializer, so this holds the default struct: null device, zero
        // asked, zero forgeries.
        get;
    }

    /// <summary>True when a real device named itself. The empty id is not a device.</summary>
    public bool IsProved
    {
        get
        {
            System.Guid? deviceUid = DeviceUid;
            if (deviceUid.HasValue)
            {
                System.Guid value = deviceUid.GetValueOrDefault();
                // A Guid that has a value but is all zero still counts as unproved, so a peer
                // answering with the empty id never names a coordinator.
                return value != System.Guid.Empty;
            }

            return false;
        }
    }
}

/// <summary>
/// Finds who actually runs attendance.
/// </summary>
/// <remarks>
/// Every heard device of this branch is asked in turn; a device that cannot prove anything gets no statement about who runs
/// attendance.
/// </remarks>
[EditionFeature(Feature.ReplicationTransport)]
public static class CoordinatorSearch
{
    /// <summary>
    /// Asks the floor. One NO does not end it: every answer other than a proved yes moves on to the next device, and the first
    /// proved yes names the coordinator.
    /// </summary>
    /// <remarks>
    /// Devices of another branch, this device itself and devices with the empty id are skipped. Forged answers are counted.
    /// </remarks>
    public static async Task<CoordinatorProof> FindAsync(
        IReadOnlyList<DiscoveredPeer> heard,
        Guid branch,
        Guid selfDeviceUid,
        Func<DiscoveredPeer, CancellationToken, Task<CoordinatorClaimVerdict>> ask,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(heard);
        ArgumentNullException.ThrowIfNull(ask);

        // With no branch there is no floor to ask, so nothing is asked and the counts stay zero.
        if (branch == Guid.Empty)
        {
            return CoordinatorProof.None;
        }

        int asked = 0;
        int forgeries = 0;
        foreach (DiscoveredPeer peer in heard)
        {
            // Other branches, this device and empty ids are skipped before counting, so Asked
            // counts only devices actually questioned.
            if (peer.Advertisement.BranchUid != branch
                || peer.Advertisement.DeviceUid == selfDeviceUid
                || peer.Advertisement.DeviceUid == Guid.Empty)
            {
                continue;
            }

            // Cancellation is checked only before each real question; skipped peers never throw.
            cancellationToken.ThrowIfCancellationRequested();
            asked++;
            // Peers are asked one at a time in list order, so the first proved yes wins and later
            // peers are never asked.
            CoordinatorClaimVerdict verdict = await ask(peer, cancellationToken).ConfigureAwait(false);
            if (verdict == CoordinatorClaimVerdict.Forged)
            {
                forgeries++;
            }
            else if (verdict == CoordinatorClaimVerdict.Proved)
            {
                // Asked includes the device that said yes; for example a forgery then a yes gives
                // Asked 2, Forgeries 1.
                return new CoordinatorProof(peer.Advertisement.DeviceUid, asked, forgeries);
            }
        }

        // Every eligible peer was asked without a proved yes; No, unknown and forged answers all
        // end here.
        return new CoordinatorProof(null, asked, forgeries);
    }
}
