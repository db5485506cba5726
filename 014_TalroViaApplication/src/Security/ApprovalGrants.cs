using System.Security.Cryptography;
using TalroVia.Core;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;

namespace TalroVia.Application.Security;

/// <summary>
/// The approvals a supervisor has granted on this till, keyed so that each one applies exactly once, to exactly what was quoted, and runs out.
/// </summary>
public sealed class ApprovalGrants
{
    /// <summary>
    /// How long a grant survives. Long enough that the cashier who was asked can finish the transaction; short enough that a grant cannot be
    /// banked and spent another afternoon with a different cause in mind.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    private readonly IClock clock;
    private readonly object gate = new();
    private readonly Dictionary<GrantKey, Grant> grants = new();

    public ApprovalGrants(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        this.clock = clock;
    }

    /// <summary>
    /// Mint a cart's identifier from the operating system's cryptographically secure generator.
    /// </summary>
    public static Guid NewCartToken() => new(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// Record that <paramref name="approverUid"/> approved this operation, for this requester, on this scope, for at most
    /// <paramref name="approvedScaledUnits"/>. Whether that approver <i>could</i> approve it belongs to the caller <b>before</b> this is asked;
    /// once it is here, the decision stands and a later document does not get to relitigate it.
    /// </summary>
    public void Record(Guid requesterUid, ApprovableOperation operation, ApprovalGrantScope scope, Guid approverUid, long approvedScaledUnits)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scope.Item);

        if (approverUid == Guid.Empty)
        {
            throw new ArgumentException("An approval must name who approved it.", nameof(approverUid));
        }

        lock (gate)
        {
            // Purging here keeps the dictionary from growing with grants nobody ever checks.
            Purge();
            // The key has no approver, so recording again for the same requester, operation and
            // scope replaces the earlier grant, approver and amount included; the clock restarts
            // from this recording.
            grants[new GrantKey(requesterUid, operation, scope)] = new Grant(approverUid, approvedScaledUnits, clock.Monotonic);
        }
    }

    /// <summary>True when a live grant covers this exact operation — who asked, what, where, and by whom — and the quantity is within what was approved.</summary>
    public bool IsLive(Guid requesterUid, ApprovableOperation operation, ApprovalGrantScope scope, Guid claimedApproverUid, long requestedScaledUnits)
    {
        lock (gate)
        {
            return Find(requesterUid, operation, scope, claimedApproverUid, requestedScaledUnits, out _) is not null;
        }
    }

    /// <summary>
    /// True the first time, false thereafter: the grant is removed on the check that uses it. Two refusals for one approval were the loss, and the
    /// repeat is the avoidable product.
    /// </summary>
    public bool TryConsume(Guid requesterUid, ApprovableOperation operation, ApprovalGrantScope scope, Guid claimedApproverUid, long requestedScaledUnits)
    {
        lock (gate)
        {
            if (Find(requesterUid, operation, scope, claimedApproverUid, requestedScaledUnits, out var key) is null)
            {
                return false;
            }

            // Removal happens under the same lock as the lookup, so two concurrent consumers
            // cannot both see the grant and both return true.
            grants.Remove(key);
            return true;
        }
    }

    /// <summary>
    /// A cart is complete or abandoned; either way the cart's approvals go with it, because a grant that outlives its cart is one that can be
    /// carried into a cart the supervisor never saw.
    /// </summary>
    public void DropCart(Guid cart)
    {
        lock (gate)
        {
            // ToList takes a snapshot of the keys first, because removing from the dictionary
            // while enumerating it would throw.
            foreach (var key in grants.Keys.Where(key => key.Scope.Cart == cart).ToList())
            {
                grants.Remove(key);
            }
        }
    }

    /// <summary>
    /// Forget every grant this till holds.
    ///
    /// The in-process twin of a restart: the grants are not persisted.
    /// </summary>
    public void DropAll()
    {
        lock (gate)
        {
            grants.Clear();
        }
    }

    private Grant? Find(Guid requesterUid, ApprovableOperation operation, ApprovalGrantScope scope, Guid claimedApproverUid, long requestedScaledUnits, out GrantKey key)
    {
        key = new GrantKey(requesterUid, operation, scope);
        if (!grants.TryGetValue(key, out var grant))
        {
            return null;
        }

        if (IsExpired(grant))
        {
            // Expired grants are removed on lookup too, not only on Record, so a till that records
            // nothing for a while still stops honouring old grants.
            grants.Remove(key);
            return null;
        }

        // The approver must match exactly and the amount may only be at or below what was
        // approved: approved 500, requested 500 passes, requested 501 fails. A mismatch leaves the
        // grant in place rather than spending it.
        return grant.ApproverUid == claimedApproverUid && requestedScaledUnits <= grant.ApprovedScaledUnits ? grant : null;
    }

    /// <summary>
    /// A reading that cannot be compared to now, or that is negative because the clock went
    /// backwards, counts as expired, so a grant is never kept alive by a clock it cannot measure
    /// against. At exactly five minutes elapsed the grant is already gone.
    /// </summary>
    private bool IsExpired(Grant grant) => clock.Monotonic.Since(grant.RecordedAt) is not { } elapsed || elapsed >= Lifetime || elapsed < TimeSpan.Zero;

    private void Purge()
    {
        foreach (var key in grants.Where(entry => IsExpired(entry.Value)).Select(entry => entry.Key).ToList())
        {
            grants.Remove(key);
        }
    }

    private readonly record struct GrantKey(Guid RequesterUid, ApprovableOperation Operation, ApprovalGrantScope Scope);

    private sealed class Grant
    {
        public Grant(Guid approverUid, long approvedScaledUnits, MonotonicReading recordedAt)
        {
            ApproverUid = approverUid;
            ApprovedScaledUnits = approvedScaledUnits;
            RecordedAt = recordedAt;
        }

        internal Guid ApproverUid { get; }

        internal long ApprovedScaledUnits { get; }

        internal MonotonicReading RecordedAt { get; }
    }
}
