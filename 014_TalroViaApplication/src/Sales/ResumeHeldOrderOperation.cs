using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Sales;

/// <summary>
/// Resumes a held order INTO the caller's own in-progress sale. Resuming is not
/// damage-class — a held order was never posted, nothing is lost by it — so the
/// policy is only "may you take another cashier's held order at all".
///
/// TILL OWNERSHIP. A held order owned by another till is first claimed through
/// the arbiter; an absent arbiter, an unreachable coordinator or a refused
/// claim aborts the resume. Self-ownership (the SAME device and install epoch)
/// resumes with NO claim row.
/// </summary>
public sealed class ResumeHeldOrderOperation : GuardedOperation<ResumeHeldOrder, HeldOrderOutcome>
{
    private readonly IHeldOrderStore held;
    private readonly IClock clock;
    private readonly IHeldOrderArbiter? arbiter;

    internal ResumeHeldOrderOperation(
        IHeldOrderStore held,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        IHeldOrderArbiter? arbiter = null) : base(audit, branchUid, registerUid)
    {
        this.held = held;
        this.clock = clock;
        this.arbiter = arbiter;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesResume;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.HeldOrder;

    protected override async Task<HeldOrderOutcome> ExecuteAsync(
        UserActor actor, ResumeHeldOrder request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var summary = held.Find(request.Uid);
        if (summary is null) return new HeldOrderOutcome(HeldOrderVerdict.Unknown, null, Guid.Empty);

        var self = held.Self();
        // Only another device, or this device under a different install epoch, needs the arbiter.
        // A matching owner skips it and writes no claim audit row.
        if (!summary.Owner.IsHeldBy(self.DeviceOrdinal, self.InstallEpoch))
        {
            var refused = await ArbitrateAsync(actor, summary, self, cancellationToken).ConfigureAwait(false);
            if (refused is not null) return refused.Value;
            // Re-read so the row's current claim fence is the one ridden.
            var latest = held.Find(request.Uid);
            if (latest is not null) summary = latest;
        }

        // Even after ownership is won, this per-cashier claim can still fail, and the reply then
        // reports whoever holds it now.
        if (!held.Claim(request.Uid, actor.UserUid, clock.Effective))
        {
            var stale = held.Find(request.Uid);
            return new HeldOrderOutcome(HeldOrderVerdict.AlreadyClaimed, stale, stale?.ClaimedByUid ?? Guid.Empty);
        }

        var snapshot = held.Read(request.Uid);
        if (snapshot is null || !request.Restore(snapshot))
        {
            // The claim is released when the snapshot is gone or the restore is refused, so a busy
            // destination does not leave the order locked to this cashier.
            held.Release(request.Uid);
            return new HeldOrderOutcome(snapshot is null ? HeldOrderVerdict.Unknown : HeldOrderVerdict.CartNotEmpty, summary, Guid.Empty);
        }

        // The order is removed only after the restore succeeds, so a failure earlier leaves it
        // held and resumable.
        held.Remove(request.Uid);

        await AuditAsync(actor, AuditAction.SaleResumed, AuditEntityType.HeldOrder, request.Uid,
            AuditValue.FromText(summary.Reference),
            AuditValue.FromText(string.Create(CultureInfo.InvariantCulture,
                $"resumed · {summary.LineCount} lines · {summary.Total.ScaledUnits}")),
            cancellationToken).ConfigureAwait(false);

        return new HeldOrderOutcome(HeldOrderVerdict.Applied, summary, Guid.Empty);
    }

    private async Task<HeldOrderOutcome?> ArbitrateAsync(
        UserActor actor, HeldOrderSummary summary, HeldOrderOwner self, CancellationToken cancellationToken)
    {
        // Having no arbiter counts as an unreachable coordinator, so a foreign-owned order is
        // never taken without arbitration.
        if (arbiter is null)
            return new HeldOrderOutcome(HeldOrderVerdict.CoordinatorUnreachable, summary, Guid.Empty);

        var claim = await arbiter.ClaimAsync(
            new ClaimRequest(summary.Uid, self.DeviceOrdinal, actor.UserUid, self.InstallEpoch),
            cancellationToken).ConfigureAwait(false);
        if (!claim.MayResume)
        {
            // Only CoordinatorUnreachable maps to its own verdict. Every other refusal reads as
            // OwnedByAnotherTill, with the holder from the claim when it is known.
            return new HeldOrderOutcome(
                claim.Verdict == ClaimVerdict.CoordinatorUnreachable
                    ? HeldOrderVerdict.CoordinatorUnreachable : HeldOrderVerdict.OwnedByAnotherTill,
                summary,
                claim.HolderUserUid ?? Guid.Empty);
        }

        // A lost ownership write refuses; else THIS resume's claim is audited
        // with the previous and the new fence.
        if (!held.TakeOwnership(summary.Uid, self, claim.Fence, summary.ClaimFence))
            return new HeldOrderOutcome(HeldOrderVerdict.OwnedByAnotherTill, summary, Guid.Empty);

        await AuditAsync(actor, AuditAction.SaleResumed, AuditEntityType.HeldOrder, summary.Uid,
            AuditValue.FromText(string.Create(
                CultureInfo.InvariantCulture, $"held by till {summary.Owner.DeviceOrdinal} · fence {summary.ClaimFence}")),
            AuditValue.FromText(string.Create(
                CultureInfo.InvariantCulture, $"claimed by till {self.DeviceOrdinal} · fence {claim.Fence}")),
            cancellationToken).ConfigureAwait(false);
        // A null result means ownership passed to this till and the claim was audited, so the
        // caller goes on to the cashier claim.
        return null;
    }
}
