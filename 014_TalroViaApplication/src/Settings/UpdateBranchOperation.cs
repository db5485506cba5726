namespace TalroVia.Application.Settings;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

/// <summary>
/// Renames a branch, or changes the code it is addressed by. The
/// name is the catalogue's display name for the branch; the code is the
/// handle the till and the API use, and like every other catalogue code it
/// stays unambiguous across the tenant.
/// </summary>
public sealed class UpdateBranchOperation : GuardedOperation<EditBranch, BusinessConfigOutcome>
{
    /// <summary>
    /// Store the catalogue's branches are read from and written to; both the lookup and the code
    /// comparison go through it.
    /// </summary>
    private readonly IBranchStore branches;

    internal UpdateBranchOperation(
        IBranchStore branches,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null) : base(audit, branchUid, registerUid, branchRole)
        => this.branches = branches;

    protected override PermissionKey RequiredPermission => Permissions.SettingsManage;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Branch;

    protected override async Task<BusinessConfigOutcome> ExecuteAsync(
        UserActor actor, EditBranch request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // The branch is looked up before the name is checked, so an unknown uid reports
        // UnknownBranch even when the name is blank as well.
        Branch? existing = branches.Find(request.Uid);
        if (existing is null)
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.UnknownBranch, request.Uid);
        }

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.NameRequired, request.Uid);
        }

        // A code that is empty after trimming skips the uniqueness check, so any number of
        // branches may have no code.
        var code = request.Code.Trim();
        // The comparison ignores case and excludes this branch itself, so "N1" clashes with
        // another branch's "n1", but re-saving this branch's own code does not.
        if (code.Length > 0 && branches.List().Any(other =>
                other.Uid != existing.Uid &&
                string.Equals(other.Code, code, StringComparison.OrdinalIgnoreCase)))
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.CodeTaken, request.Uid);
        }

        var name = request.Name.Trim();
        // Only the name and code are replaced; every other field of the branch record is carried
        // over unchanged.
        Branch updated = existing with { Name = name, Code = code };
        branches.Update(updated);

        // Both audit values come from Describe: renaming "North" with code N1 records "North [N1]"
        // then "North Street [N1]".
        await AuditAsync(actor, AuditAction.SettingChanged, AuditEntityType.Branch,
            existing.Uid,
            AuditValue.FromText(Describe(existing.Name, existing.Code)),
            AuditValue.FromText(Describe(name, code)),
            cancellationToken).ConfigureAwait(false);

        return new BusinessConfigOutcome(BusinessConfigVerdict.Applied, existing.Uid);
    }

    /// <summary>
    /// The audit's human-readable projection of a branch. A deterministic
    /// function of the fields the row is <i>about</i>.
    /// </summary>
    private static string Describe(string name, string code) =>
        code.Length == 0 ? name : $"{name} [{code}]";
}
