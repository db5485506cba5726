/*
 * Creates a register under an existing branch, optionally pointing it at a default location to
 * sell from. The request must have a non-blank name and a known branch, and any default location
 * given must exist in that same branch. The register is then built with a fresh id and a trimmed
 * name and code, added to the register store, and audited with no before value and its name as the
 * after value. Refusals report Guid.Empty; success reports the new register's uid.
 */
namespace TalroVia.Application.Settings;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Inventory;

/// <summary>
/// Adds a register under a branch, with its default place to sell
/// from.
/// </summary>
public sealed class CreateRegisterOperation : GuardedOperation<NewRegister, BusinessConfigOutcome>
{
    private readonly IBranchStore branches;
    private readonly ILocationStore locations;
    private readonly IRegisterStore registers;
    private readonly IIdGenerator ids;

    internal CreateRegisterOperation(
        IBranchStore branches,
        ILocationStore locations,
        IRegisterStore registers,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null) : base(audit, branchUid, registerUid, branchRole)
    {
        this.branches = branches;
        this.locations = locations;
        this.registers = registers;
        this.ids = ids;
    }

    /// <summary>
    /// Requires the shared settings permission rather than the "location.manage" key used by the
    /// location operations.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.SettingsManage;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Branch;

    protected override async Task<BusinessConfigOutcome> ExecuteAsync(
        UserActor actor, NewRegister request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.NameRequired, Guid.Empty);
        }

        if (branches.Find(request.BranchUid) is null)
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.UnknownBranch, Guid.Empty);
        }

        // A null default skips this check and is stored as null.
        if (request.DefaultSellFromUid is { } defaultLocation)
        {
            Location? location = locations.Find(defaultLocation);
            // A location in another branch is reported as UnknownLocation, the same as a missing
            // one. Example: a request for branch X that names a location whose BranchUid is Y is
            // refused. Whether that location is sellable or archived is not checked here.
            if (location is null || location.BranchUid != request.BranchUid)
            {
                return new BusinessConfigOutcome(BusinessConfigVerdict.UnknownLocation, Guid.Empty);
            }
        }

        var register = new Register
        {
            Uid = ids.NewId(),
            BranchUid = request.BranchUid,
            Name = request.Name.Trim(),
            Code = request.Code.Trim(),
            DefaultSellFromUid = request.DefaultSellFromUid,
        };
        // No store is written before this point, so every refusal above leaves the stores
        // unchanged.
        registers.Add(register);

        await AuditAsync(actor, AuditAction.SettingChanged, AuditEntityType.Branch,
            register.Uid, AuditValue.Absent, AuditValue.FromText(register.Name),
            cancellationToken).ConfigureAwait(false);
        return new BusinessConfigOutcome(BusinessConfigVerdict.Applied, register.Uid);
    }
}
