using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Application.Network;

namespace TalroVia.Composition;

/// <summary>
/// One teammate reachable over the LAN, reduced to what a replication <b>sweep</b> needs: a stable <i>identity</i> (the
/// branch ordinal it holds), the <see cref="Epoch"/> it belongs to, and an <see cref="Address"/> to dial it on.
/// </summary>
/// <param name="DeviceUid">
/// The device's own identity, accompanying the <see cref="Address"/> it is reached at.
/// </param>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.MultiBranch)]
public readonly record struct ReplicationTarget(int Ordinal, long Epoch, string Address, Guid DeviceUid = default);

/// <summary>
/// Resolving <b>who this branch should be replicating from</b>.
///
/// Kept apart from the network <i>adapters</i> that produce its inputs, so the rule itself needs neither a socket nor a
/// database and can be proved in-memory.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.MultiBranch)]
public static class ReplicationTargets
{
    /// <param name="branch">The branch we are pulling into — a foreign branch's advertisement is ignored, never even dialled.</param>
    /// <param name="role">
    /// The role this branch is holding <b>right now</b>. While it holds the elected role every teammate of the branch is a
    /// candidate; otherwise only the designated <paramref name="coordinator"/> is.
    /// </param>
    /// <param name="selfDeviceUid">
    /// This device's own identity, excluded whatever the role says, so a device whose own advertisement comes back across the
    /// mesh never dials itself.
    /// </param>
    /// <param name="coordinator">
    /// Which device the branch designated. Outside the elected role it is the <b>only</b> candidate; with none designated,
    /// there is no candidate at all.
    /// </param>
    /// <param name="heard">Teammates heard on the branch's mesh.</param>
    public static IReadOnlyList<ReplicationTarget> In(
        Guid branch,
        BranchRole role,
        Guid selfDeviceUid,
        Guid? coordinator,
        IReadOnlyList<DiscoveredPeer> heard)
    {
        // A null list is refused up front, but a branch or self uid of Guid.Empty is compared like
        // any other value.
        ArgumentNullException.ThrowIfNull(heard);

        // The target carries the advertised ordinal and install epoch unchanged, so the caller
        // receives them exactly as the peer advertised them.
        var targets = new List<ReplicationTarget>();

        // A peer hearing its own advertisement has exactly this shape when the mesh returns what was broadcast; it is never
        // a pull source.
        targets.AddRange(heard
            .Where(peer => peer.Advertisement.BranchUid == branch)
            .Where(peer => peer.Advertisement.DeviceUid != selfDeviceUid)
            .Where(peer =>
            {
                // Outside the elected role only the designated coordinator qualifies; with none designated, nothing does.
                if (role is not BranchRole.Coordinator)
                {
                    // Outside the elected role, a null coordinator rejects every peer, so the
                    // result is empty. A designated coordinator that belongs to another branch, or
                    // is this device itself, has already been filtered out above, so it also
                    // yields nothing.
                    return coordinator is { } c && peer.Advertisement.DeviceUid == c;
                }

                // While elected, every same-branch teammate except this device is a candidate.
                // Duplicate advertisements from one device are not merged and produce one target
                // each.
                return true;
            })
            .Select(peer => new ReplicationTarget(
                peer.Advertisement.Ordinal, peer.Advertisement.InstallEpoch, DialAddress(peer), peer.Advertisement.DeviceUid)));

        // The filters run in a fixed order: branch, then self, then role. Because every clause is
        // a plain equality test, reordering them would not change the result. The list comes back
        // in the order it was heard, and an empty input gives an empty list rather than null.
        return targets.AsReadOnly();
    }

    /// <summary>Where a heard peer's channel is dialled: a bare host gets the channel port it advertised.</summary>
    public static string DialAddress(DiscoveredPeer peer)
        => peer.Address.Contains(':', StringComparison.Ordinal)
            ? peer.Address
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{peer.Address}:{peer.Advertisement.ChannelPort}");
}

/// <summary>
/// What one sweep against every target did, aggregated so a run can show <i>replication happening</i> rather than re-deriving
/// it from per-target records.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.MultiBranch)]
public readonly record struct ReplicationSweep(int Tried, int Applied, int UpToDate, int Failed, int Operations)
{
    /// <summary>
    /// The sweep moved state. <i>Up-to-date</i> and <i>failed</i> are both "nothing to do" from the caller's point of view, so
    /// neither is laundered into the other.
    /// </summary>
    public bool Progressed => Applied > 0;
}
