using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Reads a sale's device codes against the serials in store and hands back one verdict per code;
/// touches nothing.
/// </summary>
[EditionFeature(Feature.POS)]
public class CheckDeviceCodesOperation(ISerialStore serials, Core.Auditing.IAuditWriter audit, Guid branchUid, Guid? registerUid) : GuardedOperation<IReadOnlyList<DeviceCode>, IReadOnlyList<DeviceCodeVerdict>>(audit, branchUid, registerUid)
{
    /// <summary>
    /// The check keeps no state between calls, so one instance serves every run of this operation.
    /// </summary>
    private readonly DeviceCodeCheck check = new(serials);

    /// Reading device codes is an inventory view.
    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    /// Read-only: a check originates nothing.
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override Core.Auditing.AuditEntityType RefusedEntityType => Core.Auditing.AuditEntityType.Device;

    protected override Task<IReadOnlyList<DeviceCodeVerdict>> ExecuteAsync(
        UserActor actor,
        IReadOnlyList<DeviceCode> request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // The device's recorded acquisition cost is a purchasing fact behind its own grant:
        // a user holding only inventory.view reads stock without the cost figure, whose
        // absence the wire already expresses as null.
        bool viewCost = actor.Permissions.Has(Permissions.ProductViewCost);
        IReadOnlyList<DeviceCodeVerdict> verdicts = check.Judge(request);
        return Task.FromResult<IReadOnlyList<DeviceCodeVerdict>>(viewCost
            ? verdicts
            : [.. verdicts.Select(Without)]);
    }

    /// <summary>
    /// A verdict without a device has no cost to hide and is passed back as it came; the record
    /// with-copy leaves the judged verdict itself unchanged.
    /// </summary>
    private static DeviceCodeVerdict Without(DeviceCodeVerdict verdict)
        => verdict.Device is null ? verdict : verdict with { Device = verdict.Device with { Cost = null, ReceivedCost = null } };
}
