namespace TalroVia.Application.Sync;

using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

/// <summary>One identity the upstream debt must have been acknowledged by.</summary>
/// <remarks>
/// A struct because a slot exists per identity ever held, not per identity currently
/// present. <see cref="NetworkPulse.ExpectedPeers"/> keeps answering a slot whose peer has
/// vanished rather than dropping it: the peer it names may have taken the upstream chain's
/// fan-out, and a board that erased the answer each time a peer leaves would read "all
/// acknowledged" with an hour to run before the next poll of that peer adds it back. Absent
/// is how a tombstone is asserted — a board must never have to lie to hide a record.
/// </remarks>
[EditionFeature(Feature.SyncRealTime)]
public readonly record struct ExpectedPeer(int DeviceOrdinal, long InstallEpoch);

/// <summary>
/// Whether queued upstream operations have been acknowledged by every fleet member.
/// </summary>
[EditionFeature(Feature.SyncRealTime)]
public static class UpstreamDischarge
{
    /// <summary>
    /// The highest sequence every expected peer has acknowledged, <see cref="long.MaxValue"/>
    /// when the fleet has no expectation yet, and <c>0</c> when any one is unmeasured.
    /// </summary>
    /// <remarks>
    /// "All acknowledged" has to be over the recorded fleet, not over the peers seen this
    /// pass: applying the minimum of whatever the pass happened to reach would silently drop
    /// the operation from the one peer the reach missed — which is this work's entire safety
    /// condition ("a write succeeds locally first, then syncs"). An empty expectation gates
    /// nothing. Every caller has to know both rules.
    /// </remarks>
    public static long AcknowledgedByAll(
        IReadOnlyList<ExpectedPeer> expected, Func<ExpectedPeer, long> acknowledgedThrough)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(acknowledgedThrough);

        // No expected peer yet gates nothing, so every queued sequence reads as acknowledged.
        if (expected.Count == 0)
            return long.MaxValue;

        // Starting at the maximum lets the first slot's value become the minimum.
        var discharged = long.MaxValue;

        foreach (var slot in expected)
        {
            var value = acknowledgedThrough(slot);
            // A negative reading marks a peer as unmeasured, and one unmeasured peer holds the
            // whole fleet at zero rather than being skipped. Skipping it would drop the operation
            // for exactly the peer that was missed.
            if (value < 0)
                return 0;

            // The fleet is acknowledged only as far as its slowest peer. For example, readings of
            // 12, 7 and 30 give 7.
            if (value < discharged)
                discharged = value;
        }

        // A vanished peer still holds its slot in the expected list, so its last reading keeps
        // limiting this result.
        return discharged;
    }

    /// <summary>
    /// Whether a queued coordinate counts as acknowledged, by identity rather than by value.
    /// </summary>
    public static bool IsDischarged(
        OplogCoordinate queued, StreamIdentity own, long acknowledgedByAll)
        => queued.IsSome
           && queued.DeviceOrdinal == own.DeviceOrdinal
           && queued.InstallEpoch == own.InstallEpoch
           && !(queued.Seq > acknowledgedByAll);
}
