/*
 * Creates a branch from a NewBranch request. It refuses a blank name, a code already held by any
 * listed branch (compared ignoring case), or a supplied uid that already exists. It then adds the
 * branch to the branch store and writes one audit entry. The overrides give the base guard the
 * settings-manage permission, coordinator-only origination, blocking while locked, and the Setting
 * entity type for refusals.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Settings;

/// <summary>Records a new branch.</summary>
public sealed class CreateBranchOperation : GuardedOperation<NewBranch, BusinessConfigOutcome>
{
    private readonly IBranchStore branches;
    private readonly IIdGenerator ids;

    /// <summary>The branch store, and where a uid comes from.</summary>
    internal CreateBranchOperation(
        IBranchStore branches,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.branches = branches;
        this.ids = ids;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SettingsManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Setting;

    /// <inheritdoc />
    protected override async Task<BusinessConfigOutcome> ExecuteAsync(UserActor actor, NewBranch request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A whitespace-only name is refused before any store lookup, and the outcome carries an
        // empty uid because nothing was created.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.NameRequired, Guid.Empty);
        }

        // The code is trimmed before it is compared and stored, so " ab " clashes with an existing
        // "AB". An empty code skips the uniqueness check, so any number of branches may have no
        // code.
        string code = request.Code.Trim();
        if (code.Length > 0 && branches.List().Any(existing => string.Equals(existing.Code, code, StringComparison.OrdinalIgnoreCase)))
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.CodeTaken, Guid.Empty);
        }

        // An empty request uid means one is generated below. A supplied uid that is already held
        // is refused, and that uid is echoed in the outcome.
        if (request.Uid != Guid.Empty && branches.Find(request.Uid) is not null)
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.UidTaken, request.Uid);
        }

        // Only the name and code are trimmed; address, city, province, phone and time zone are
        // stored as given.
        var branch = new Branch
        {
            Uid = request.Uid == Guid.Empty ? ids.NewId() : request.Uid,
            Name = request.Name.Trim(),
            Code = code,
            Address = request.Address,
            City = request.City,
            Province = request.Province,
            Phone = request.Phone,
            TimeZoneId = request.TimeZoneId,
        };

        branches.Add(branch);

        // The audit entry is written only after Add returns, with an absent before-value because
        // the branch did not exist.
        await AuditAsync(
                actor,
                AuditAction.SettingChanged,
                AuditEntityType.Setting,
                branch.Uid,
                before: AuditValue.Absent,
                after: AuditValue.FromText(branch.Name),
                cancellationToken)
            .ConfigureAwait(false);

        return new BusinessConfigOutcome(BusinessConfigVerdict.Applied, branch.Uid);
    }
}
