using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>Turns a person's own sign-in on, with the role it gives them.</summary>
/// <remarks>
/// <para>
/// A person who cannot sign in in their own right has nothing to ground a session or a peer approval on.
/// It sits in <c>Application.Security</c> beside the permission operations, so the one
/// place that may write these fields is not the staff feature.
/// </para>
/// <para>
/// Assigning the seeded Administrator role (<see cref="ShippedRoles.AdministratorUid"/>) is what sets
/// <see cref="User.IsAdministrator"/>, and only an administrator may do it.
/// </para>
/// </remarks>
[EditionFeature(Feature.Permissions)]
public sealed class GiveAppAccessOperation : StaffMemberOperation<GiveAppAccessRequest>
{
    private readonly IRoleStore roles;
    private readonly IUserRoleStore assignments;

    public GiveAppAccessOperation(
        IUserStore users,
        IRoleStore roles,
        IUserRoleStore assignments,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(users, audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(roles);
        ArgumentNullException.ThrowIfNull(assignments);
        this.roles = roles;
        this.assignments = assignments;
    }

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>A person cannot take this step toward another while locked out, and nobody's own gets this far.</summary>
    protected override bool BlockedWhileLocked => true;

    protected override async Task<StaffMemberOutcome> ExecuteAsync(UserActor actor, GiveAppAccessRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Acting on one's own record is refused before any lookup, so a coordinator cannot raise
        // their own role this way.
        if (actor.UserUid == request.UserUid)
        {
            return new StaffMemberOutcome(StaffMemberVerdict.OwnRecord, request.UserUid);
        }

        User? person = Users.Find(request.UserUid);
        if (person is null)
        {
            return new StaffMemberOutcome(StaffMemberVerdict.UnknownPerson, request.UserUid);
        }

        if (person.Status == UserStatus.Archived)
        {
            return new StaffMemberOutcome(StaffMemberVerdict.Archived, request.UserUid);
        }

        Role? role = roles.Find(request.RoleUid);
        // An archived role is reported the same as a missing one, so an archived role can never be
        // given out.
        if (role is null || role.IsArchived)
        {
            return new StaffMemberOutcome(StaffMemberVerdict.UnknownRole, request.UserUid);
        }

        // Only the seeded Administrator role counts; any other role, however broad, clears
        // IsAdministrator in the update below.
        bool makesOwner = role.Uid == ShippedRoles.AdministratorUid;
        if (makesOwner && !IsAdministrator(actor))
        {
            return new StaffMemberOutcome(StaffMemberVerdict.NotAdministrator, request.UserUid);
        }

        // Giving access to somebody who already has it is no change, and a second event for it would only
        // make the history lie about how many times the thing happened.
        if (person.HasAppAccess)
        {
            return new StaffMemberOutcome(StaffMemberVerdict.NoChange, request.UserUid);
        }

        // Read before any unassignment so that the loops below work from the roles held on entry.
        IReadOnlyList<Role> held = assignments.RolesOf(request.UserUid);
        // True only when the Salesperson role is given to someone not yet flagged, so an existing
        // flag is never audited twice.
        bool makesSalesperson = role.Uid == ShippedRoles.SalespersonUid && !person.IsSalesperson;
        // Person is an immutable snapshot from before this write; the audit checks below compare
        // against the old values on purpose.
        Users.Update(person with
        {
            HasAppAccess = true,
            IsAdministrator = makesOwner,
            PinAsDefault = SignInMethodDefaults.StartsWithPin(makesOwner, [role.Uid]),
            IsSalesperson = person.IsSalesperson | makesSalesperson,
        });

        if (makesSalesperson)
        {
            await AuditPersonAsync(actor, AuditAction.UserEdited, request.UserUid, AuditValue.FromText(Line("is_salesperson", "0")), AuditValue.FromText(Line("is_salesperson", "1")), cancellationToken).ConfigureAwait(false);
        }

        // Always true here, since HasAppAccess was refused above; it mirrors the old-value pattern
        // of the other audit checks.
        if (!person.HasAppAccess)
        {
            await AuditPersonAsync(actor, AuditAction.UserEdited, request.UserUid, AuditValue.FromText(Line("has_app_access", "0")), AuditValue.FromText(Line("has_app_access", "1")), cancellationToken).ConfigureAwait(false);
        }

        // The person carries exactly one assignment, and granting the same one again is a no-op rather than a
        // second row: the other role's rows are reported so the ledger still shows what permissions left the person.
        foreach (Role other in held.Where(each => each.Uid != role.Uid))
        {
            assignments.Unassign(request.UserUid, other.Uid);
            await AuditPersonAsync(actor, AuditAction.RoleChanged, request.UserUid, AuditValue.FromText(other.Name), AuditValue.Absent, cancellationToken).ConfigureAwait(false);
        }

        // A role already held keeps its row, and no assigned event is written for it.
        if (held.All(each => each.Uid != role.Uid))
        {
            assignments.Assign(request.UserUid, role.Uid);
            await AuditPersonAsync(actor, AuditAction.RoleChanged, request.UserUid, AuditValue.Absent, AuditValue.FromText(role.Name), cancellationToken).ConfigureAwait(false);
        }

        // Written only on a real change in the administrator flag, with the flag values rather
        // than a role name.
        if (makesOwner && !person.IsAdministrator)
        {
            await AuditPersonAsync(actor, AuditAction.RoleChanged, request.UserUid, AuditValue.FromFlag(false), AuditValue.FromFlag(true), cancellationToken).ConfigureAwait(false);
        }

        return new StaffMemberOutcome(StaffMemberVerdict.Accepted, request.UserUid);
    }
}
