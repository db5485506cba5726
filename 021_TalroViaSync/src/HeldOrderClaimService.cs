using TalroVia.Application.Sync;

namespace TalroVia.Sync;

/// <summary>
/// The implementation of the held-order arbitration — paper rules 16 and 19: a claim is
/// a consensus operation, charged against the client that takes it, not a background
/// write, so this is its own path rather than a piggyback.
/// </summary>
/// <remarks>
/// <para>The primitive exists because two devices must not both start completing one
/// order, and the losing device must not work on the order for minutes before learning
/// this. A claim in replication's transfer would make the check immediate again exactly
/// where replication is busiest, so the check sits in front of the transfer instead of
/// riding inside it.</para>
/// <para>
/// Unreachable is a first-class outcome: a client with no way to the coordinator gets
/// <see cref="ClaimVerdict.CoordinatorUnreachable"/> back rather than a claim handed out
/// on its own judgement. "A different answer rather than a different order" is
/// specification 7.4's rule.
/// </para>
/// </remarks>
public sealed class HeldOrderClaimService : IHeldOrderArbiter
{
    private readonly IClaimRegistry registry;
    private readonly ICoordinatorReachability reachability;

    public HeldOrderClaimService(IClaimRegistry registry, ICoordinatorReachability reachability)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(reachability);
        this.registry = registry;
        this.reachability = reachability;
    }

    /// <inheritdoc />
    public ClaimOutcome Claim(ClaimRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty identifier names no order, so it is refused before any reachability check or
        // registry call.
        if (request.HeldOrderUid == Guid.Empty)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "A claim must name a held order.");
        }
        // Device ordinals start at 1; zero or a negative ordinal is rejected here, as in the
        // release path.
        ArgumentOutOfRangeException.ThrowIfLessThan(request.DeviceOrdinal, 1);

        // Reachability is checked before the registry, so an unreachable coordinator yields its
        // own verdict with no holder, zero fence and zero install epoch, never a claim
        // decided locally.
        if (!reachability.IsReachable)
        {
            return new ClaimOutcome(
                ClaimVerdict.CoordinatorUnreachable,
                HolderDeviceOrdinal: null, HolderUserUid: null,
                Fence: 0, HolderInstallEpoch: 0);
        }

        return registry.Claim(request);
    }

    /// <summary>
    /// The synchronous claim is wrapped in a completed task, so cancellation is not observed once
    /// the call has started.
    /// </summary>
    public Task<ClaimOutcome> ClaimAsync(ClaimRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(Claim(request));

    /// <inheritdoc />
    public bool Release(Guid heldOrderUid, int deviceOrdinal)
    {
        if (heldOrderUid == Guid.Empty)
        {
            throw new ArgumentOutOfRangeException(nameof(heldOrderUid), "A release must name a held order.");
        }
        ArgumentOutOfRangeException.ThrowIfLessThan(deviceOrdinal, 1);
        // When the coordinator is unreachable this returns false without touching the registry, so
        // false means either no release happened or nothing could be checked.
        return reachability.IsReachable && registry.Release(heldOrderUid, deviceOrdinal);
    }
}
