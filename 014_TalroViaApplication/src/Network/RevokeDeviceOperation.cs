using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The one input to the operation that removes a device.
///
/// It identifies the device by its stable uid and nothing else. The
/// caller never supplies a branch: the branch is the coordinator's own
/// identity, given to the operation at construction, so no payload can
/// name a foreign branch to remove.
/// </summary>
/// <param name="DeviceUid">The stable identity being revoked.</param>
/// <param name="Reason">
/// Passed on to the device directory; an absent reason is passed as empty.
/// </param>
[EditionFeature(Feature.BranchNetworking)]
public readonly record struct RevokeDeviceRequest(Guid DeviceUid, string? Reason);

/// <summary>
/// The operation's honest answer. The verdict is the UI's whole message:
/// "already revoked" and "not found" must not both render as success, and
/// neither may pretend the device list changed when it did not.
/// </summary>
[EditionFeature(Feature.BranchNetworking)]
public readonly record struct DeviceRevocationOutcome(
    DeviceRevocationVerdict Verdict,
    string? DeviceName);

/// <summary>
/// The coordinator's removal operation: permission, explicit coordinator
/// origination and the locked posture are checked by
/// <see cref="GuardedOperation{TRequest,TOutcome}"/>; the operation itself
/// revokes the device and appends the one audit row carrying the verdict.
/// </summary>
[EditionFeature(Feature.BranchNetworking)]
public sealed class RevokeDeviceOperation
    : GuardedOperation<RevokeDeviceRequest, DeviceRevocationOutcome>
{
    private readonly IDeviceDirectory devices;

    // The branch is this coordinator's own identity, given here; the
    // request payload carries no branch field to forge.
    public RevokeDeviceOperation(
        IDeviceDirectory devices,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(devices);
        this.devices = devices;
    }

    /// <summary>
    /// Changing which devices the network trusts is configuration, the
    /// same authority that manages settings.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.SettingsManage;

    /// <summary>
    /// Removing a device is coordinator-origin authority.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>
    /// Refused while the register is locked.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    // The refusal row names the same entity as the audit row.
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Device;

    protected override async Task<DeviceRevocationOutcome> ExecuteAsync(
        UserActor actor,
        RevokeDeviceRequest request,
        CancellationToken cancellationToken)
    {
        // A null reason is sent as an empty string, so the directory always receives a non-null
        // reason.
        var outcome = await devices
            .RevokeAsync(request.DeviceUid, request.Reason ?? string.Empty, cancellationToken)
            .ConfigureAwait(false);

        // Exactly one audit row is written for each verdict, including not found. The call runs
        // after RevokeAsync returns, so a revocation that throws writes no row here.
        await AuditAsync(
            actor,
            AuditAction.DeviceRevoked,
            AuditEntityType.Device,
            request.DeviceUid,
            outcome.Verdict == DeviceRevocationVerdict.Revoked
                ? AuditValue.FromText("Authorised")
                : outcome.Verdict == DeviceRevocationVerdict.AlreadyRevoked
                    ? AuditValue.FromText("Revoked")
                    : AuditValue.Absent,
            AuditValue.FromText(outcome.Verdict.ToString()),
            cancellationToken).ConfigureAwait(false);

        // The directory's outcome is returned unchanged, so the UI renders the same verdict the
        // audit row holds.
        return outcome;
    }
}
