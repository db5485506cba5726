namespace TalroVia.Application.Network;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Core.Editions;

/// <summary>A computer whose discovery reply named this branch with a different identity.</summary>
/// <param name="BranchUid">The branch both identities named.</param>
/// <param name="DeviceUid">The other identity a reply named.</param>
/// <param name="Ordinal">That computer's own number.</param>
/// <param name="Name">The computer's name when whoever saw it last knew it.</param>
/// <param name="InvolvesThisComputer">Whether this computer was a party — a duplicate of its own record or a peer under its own name — which someone must be told even when only one such reply was seen.</param>
/// <param name="Sightings">Every address and installation that named the identity, so a mirrored copy is visible as one from one computer rather than as two computers.</param>
[EditionFeature(Feature.Connected)]
public sealed record IdentityClash(Guid BranchUid, Guid DeviceUid, int Ordinal, string Name, bool InvolvesThisComputer, IReadOnlyList<IdentitySighting> Sightings);

/// <summary>One address that named an identity.</summary>
/// <param name="Address">Where the reply came from.</param>
/// <param name="Epoch">The installation that sent it.</param>
/// <param name="Last">When it was last heard.</param>
[EditionFeature(Feature.Connected)]
public sealed record IdentitySighting(string Address, long Epoch, DateTimeOffset Last);

/// <summary>Which computers' discovery replies named this branch with a different identity.
/// <para>A duplicated record or mirrored copy of the application's data makes a second computer answer to the same record, and this watch is what lets a computer be told that somewhere in the branch a second computer answers to the same record.</para>
/// </summary>
[EditionFeature(Feature.Connected)]
public sealed class IdentityClashWatch : IIdentityClashWatch
{
    private readonly object gate = new();
    private readonly TimeSpan freshness;
    private readonly int maximumDevices;
    private readonly int maximumSightings;
    private readonly Dictionary<Guid, Tracked> devices = new();

    /// <summary>Initialises a new instance of the <see cref="IdentityClashWatch" /> class.</summary>
    /// <param name="freshness">How long a discovery reply keeps counting: a name may legitimately change, and this computer must not accuse a computer of answering to the wrong record merely because both once did.</param>
    /// <param name="maximumDevices">The most distinct identities remembered at once.</param>
    /// <param name="maximumSightingsPerDevice">The most places one identity may be seen from.</param>
    public IdentityClashWatch(TimeSpan freshness, int maximumDevices = 256, int maximumSightingsPerDevice = 8)
    {
        // Freshness must be positive, and both limits must be at least one.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(freshness, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumDevices, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumSightingsPerDevice, 1);

        this.freshness = freshness;
        this.maximumDevices = maximumDevices;
        this.maximumSightings = maximumSightingsPerDevice;
    }

    /// <summary>Stirs a discovery reply from one address into the records.</summary>
    /// <param name="advertisement">The reply before its database matched is known.</param>
    /// <param name="address">Where it came from.</param>
    /// <param name="heard">When it arrived.</param>
    /// <param name="selfDeviceUid">This computer's identity.</param>
    /// <param name="selfBranchUid">This computer's branch.</param>
    /// <param name="addressIsThisComputer">Whether the address belongs to this computer, which excuses an identity with their own, since a reply always names its own sender.</param>
    public void Note(PeerAdvertisement advertisement, string address, DateTimeOffset heard, Guid selfDeviceUid, Guid selfBranchUid, bool addressIsThisComputer)
    {
        ArgumentNullException.ThrowIfNull(advertisement);
        ArgumentNullException.ThrowIfNull(address);

        // Replies from other branches, or any reply while this computer has no branch, are never
        // recorded.
        if (selfBranchUid == Guid.Empty || advertisement.BranchUid != selfBranchUid)
        {
            return;
        }

        // An empty identity for this computer never matches, so an unset identity cannot mark a
        // peer as this computer.
        var isThisComputer = selfDeviceUid != Guid.Empty && advertisement.DeviceUid == selfDeviceUid;
        // This computer hearing its own reply is expected and is not recorded.
        if (isThisComputer && addressIsThisComputer)
        {
            return;
        }

        lock (this.gate)
        {
            if (!this.devices.TryGetValue(advertisement.DeviceUid, out var tracked))
            {
                // Once the limit is reached, new identities are ignored rather than evicting old
                // ones, so identities already being watched keep their history.
                if (this.devices.Count >= this.maximumDevices)
                {
                    return;
                }

                tracked = new Tracked();
                this.devices[advertisement.DeviceUid] = tracked;
            }

            tracked.BranchUid = advertisement.BranchUid;
            tracked.Ordinal = advertisement.Ordinal;
            tracked.Name = advertisement.Name;
            // Once set, this stays set for as long as the identity is remembered, even if later
            // replies come from elsewhere.
            tracked.InvolvesThisComputer |= isThisComputer;

            // Address and installation together make the key, so one address heard from two
            // installations counts as two places, while repeated replies from one installation
            // refresh a single place.
            var key = address + "|" + advertisement.InstallEpoch.ToString(CultureInfo.InvariantCulture);
            if (tracked.Places.TryGetValue(key, out var place))
            {
                // Only the last-heard time moves; the first-heard time stays as it was when the
                // place was added, which the overlap test relies on.
                place.Last = heard;
                return;
            }

            // A place beyond the per-identity limit is dropped, but the identity's name, number
            // and involvement have already been updated above. Places that have gone stale are
            // removed first so they do not hold the limit.
            foreach (var stale in tracked.Places.Where(pair => heard - pair.Value.Last > this.freshness).Select(pair => pair.Key).ToList())
            {
                tracked.Places.Remove(stale);
            }

            if (tracked.Places.Count >= this.maximumSightings)
            {
                return;
            }

            tracked.Places[key] = new Place(address, advertisement.InstallEpoch, heard);
        }
    }

    /// <summary>Returns the identities that are being answered for in more than one place right now, ordered so the answer is the same whatever order the replies arrived in.</summary>
    /// <param name="asOf">The clock to judge freshness by.</param>
    /// <returns>The clashes.</returns>
    public IReadOnlyList<IdentityClash> Clashes(DateTimeOffset asOf)
    {
        var clashes = new List<IdentityClash>();
        lock (this.gate)
        {
            // Identities are walked in key order so the list comes out in the same order however
            // the replies arrived.
            foreach (var (device, tracked) in this.devices.OrderBy(pair => pair.Key))
            {
                // A place counts only while its last reply is within the freshness window, so an
                // identity that stopped answering drops out without being removed.
                var fresh = tracked.Places.Values.Where(place => asOf - place.Last <= this.freshness).ToList();
                if (fresh.Count == 0)
                {
                    continue;
                }

                // Distinct address and installation pairs are not in themselves a duplicate: one computer's own Wi-Fi adapter and its LAN answer from different addresses, and a computer reinstalled between two addresses also does. The later installation is the duplicate only where the two were being heard at the same time, since otherwise one legitimately took over from the other.
                if (!tracked.InvolvesThisComputer && !Overlapping(fresh))
                {
                    continue;
                }

                clashes.Add(new IdentityClash(
                    tracked.BranchUid,
                    device,
                    tracked.Ordinal,
                    tracked.Name,
                    tracked.InvolvesThisComputer,
                    [.. fresh
                        .OrderBy(place => place.Address, StringComparer.Ordinal)
                        .ThenBy(place => place.Epoch)
                        .Select(place => new IdentitySighting(place.Address, place.Epoch, place.Last))]));
            }
        }

        return clashes;
    }

    private static bool Overlapping(List<Place> fresh)
    {
        for (var a = 0; a < fresh.Count; a++)
        {
            for (var b = 0; b < fresh.Count; b++)
            {
                var earlier = fresh[a];
                var later = fresh[b];
                // Only pairs where the first has the strictly smaller installation number are
                // compared, so each pair is judged once and a place is never compared with itself.
                if (earlier.Epoch >= later.Epoch)
                {
                    continue;
                }

                // Two installations overlap when the earlier one was still heard at or after the
                // moment the later one was first heard; if the earlier fell silent first, the
                // later one took over.
                if (earlier.Last >= later.First)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private sealed class Tracked
    {
        public Guid BranchUid { get; set; }

        public int Ordinal { get; set; }

        public string Name { get; set; } = string.Empty;

        public bool InvolvesThisComputer { get; set; }

        public Dictionary<string, Place> Places { get; } = new();
    }

    private sealed class Place(string address, long epoch, DateTimeOffset heard)
    {
        public string Address { get; } = address;

        public long Epoch { get; } = epoch;

        public DateTimeOffset First { get; } = heard;

        public DateTimeOffset Last { get; set; } = heard;
    }
}
