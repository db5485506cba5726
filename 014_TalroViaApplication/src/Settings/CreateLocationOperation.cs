/*
 * Creates a location under an existing branch. After rejecting a blank name or an unknown branch,
 * it builds the location with a fresh id from the id generator, trimmed text fields, and the
 * requested kind and sellability. It then adds the location to the store and writes an audit entry
 * whose before value is absent and whose after value is the stored name. The outcome carries the
 * new uid, or Guid.Empty when the request is refused.
 */
namespace TalroVia.Application.Settings;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Inventory;

/// <summary>
/// Adds a location under a branch.
/// </summary>
public sealed class CreateLocationOperation : GuardedOperation<NewLocation, BusinessConfigOutcome>
{
    private readonly IBranchStore branches;
    private readonly ILocationStore locations;
    private readonly IIdGenerator ids;

    /// <summary>The permission key.</summary>
    protected override PermissionKey RequiredPermission { get; } = PermissionKey.For("location.manage");

    internal CreateLocationOperation(
        IBranchStore branches,
        ILocationStore locations,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null) : base(audit, branchUid, registerUid, branchRole)
    {
        this.branches = branches;
        this.locations = locations;
        this.ids = ids;
    }

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Branch;

    protected override async Task<BusinessConfigOutcome> ExecuteAsync(
        UserActor actor, NewLocation request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Names made only of whitespace count as missing; refusals report Guid.Empty because no id
        // has been drawn yet.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.NameRequired, Guid.Empty);
        }

        // Only existence in the branch store is checked here; request.BranchUid is not compared
        // with the branch uid passed to the constructor.
        if (branches.Find(request.BranchUid) is null)
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.UnknownBranch, Guid.Empty);
        }

        // The code and address are trimmed but not checked, so an empty code is stored as it is,
        // and Kind is copied without being tested against the defined kinds.
        var location = new Location
        {
            Uid = ids.NewId(),
            BranchUid = request.BranchUid,
            Name = request.Name.Trim(),
            Code = request.Code.Trim(),
            Kind = request.Kind,
            IsSellableFrom = request.IsSellableFrom,
            Address = request.Address.Trim(),
        };
        locations.Add(location);

        // The audit records the trimmed name, so " Back room " appears as "Back room".
        await AuditAsync(actor, AuditAction.SettingChanged, AuditEntityType.Location,
            location.Uid, AuditValue.Absent, AuditValue.FromText(location.Name),
            cancellationToken).ConfigureAwait(false);
        return new BusinessConfigOutcome(BusinessConfigVerdict.Applied, location.Uid);
    }
}
