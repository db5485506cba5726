/*
 * Sets or clears a location's archived flag. It looks the location up and returns a verdict at
 * once if the location is unknown or already in the requested state. When archiving, it also
 * refuses if the location still holds stock, or if the location is sellable and no other active
 * sellable location would remain in its branch. A request that passes is written back through the
 * location store and then audited, with "archived" or "active" recorded as the before and after
 * values.
 */
namespace TalroVia.Application.Settings;

using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

/// <summary>
/// Archives — or restores — a location.
/// </summary>
/// <remarks>
/// <para>
/// A location that still holds stock cannot be archived.
/// </para>
/// <para>
/// The last sellable location cannot be archived either: a branch needs
/// somewhere to sell from.
/// </para>
/// </remarks>
public sealed class ArchiveLocationOperation : GuardedOperation<(Guid Uid, bool Archived), BusinessConfigOutcome>
{
    private readonly ILocationStore locations;
    private readonly IStockPositionQuery positions;

    /// <summary>The permission key.</summary>
    protected override PermissionKey RequiredPermission { get; } = PermissionKey.For("location.manage");

    internal ArchiveLocationOperation(
        ILocationStore locations,
        IStockPositionQuery positions,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null) : base(audit, branchUid, registerUid, branchRole)
    {
        this.locations = locations;
        this.positions = positions;
    }

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Branch;

    protected override async Task<BusinessConfigOutcome> ExecuteAsync(
        UserActor actor, (Guid Uid, bool Archived) request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        Location? before = locations.Find(request.Uid);
        if (before is null)
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.UnknownLocation, request.Uid);
        }

        // A request that matches the current state returns NoChange before any stock query or
        // write, so archiving an already archived location leaves no audit entry.
        if (before.IsArchived == request.Archived)
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.NoChange, request.Uid);
        }

        // Restoring a location (Archived false) skips both checks below; only archiving is
        // guarded.
        if (request.Archived)
        {
            if (positions.LocationHoldsStock(request.Uid))
            {
                return new BusinessConfigOutcome(BusinessConfigVerdict.HoldsStock, request.Uid);
            }

            // Looks for another location in the same branch that is sellable and not archived.
            // Example: the branch has A (sellable, active) and B (sellable, archived); archiving A
            // finds no other, because B is archived, so the request is refused.
            bool others = locations.ListOf(before.BranchUid).Any(other =>
                other.Uid != before.Uid && other.IsSellableFrom && !other.IsArchived);
            // A location that is not sellable may be archived even when no sellable location would
            // remain, because this refusal requires before.IsSellableFrom.
            if (before.IsSellableFrom && !others)
            {
                return new BusinessConfigOutcome(BusinessConfigVerdict.LastSellableLocation, request.Uid);
            }
        }

        // The record copy changes only IsArchived; every other field keeps its stored value.
        Location updated = before with { IsArchived = request.Archived };
        locations.Update(updated);

        // The audit runs after the store update, so if Update throws, no audit entry is written.
        await AuditAsync(actor, AuditAction.SettingChanged, AuditEntityType.Location, request.Uid,
            AuditValue.FromText(before.IsArchived ? "archived" : "active"),
            AuditValue.FromText(updated.IsArchived ? "archived" : "active"),
            cancellationToken).ConfigureAwait(false);
        return new BusinessConfigOutcome(BusinessConfigVerdict.Applied, request.Uid);
    }
}
