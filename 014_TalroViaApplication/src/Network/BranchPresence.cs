using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
///     One sibling as this device knows it: its committed roster row joined
///     against whoever discovery shows alive presenting it.
/// </summary>
/// <param name="Device">The committed row.</param>
/// <param name="Presence">Live, or not — and why not.</param>
/// <param name="Address">The advertiser's address when live; <c>null</c> otherwise.</param>
[EditionFeature(Feature.BranchConfiguration)]
public sealed record BranchPresenceRow(BranchDeviceRow Device, DevicePresence Presence, string? Address);

/// <summary>
///     A peer that is on the network but not yet paired — a join in progress,
///     not a sibling.
/// </summary>
/// <remarks>
///     Kept apart from <see cref="BranchPresenceRow" /> because it has no roster
///     row to hang one from.
/// </remarks>
[EditionFeature(Feature.BranchConfiguration)]
public sealed record UnpairedPeer(Guid DeviceUid, Guid BranchUid, int Ordinal, string Name, string Address, int Port);

/// <summary>
///     What discovery currently shows about a branch: which siblings are alive,
///     and which peers are waiting to be paired.
/// </summary>
[EditionFeature(Feature.BranchConfiguration)]
public sealed record BranchPresence(
    DiscoveryStartVerdict? Discovery,
    IReadOnlyList<BranchPresenceRow> Devices,
    IReadOnlyList<UnpairedPeer> Unpaired);
