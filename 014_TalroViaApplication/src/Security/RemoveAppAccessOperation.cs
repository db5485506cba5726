using System.Globalization;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// Takes an <b>active</b> person's own sign-in off: the inverse of giving the access.
/// </summary>
/// <remarks>
/// The person stays, and any sale they already rang stays with them – removing access stops
/// further sign-ins and changes nothing in the past. Their assignments come off too, because a
/// person with no way to be grounded has nothing an assignment could ground, and leaving the rows
/// would make the database quietly disagree with what the screen says they can do. Taking the
/// access from an administrator needs an administrator.
/// </remarks>
[EditionFeature(Feature.Permissions)]
public sealed class RemoveAppAccessOperation : StaffMemberOperation<Guid>
{
    private readonly IUserRoleStore assignments;
    private readonly ICredentialStore credentials;

    public RemoveAppAccessOperation(
        IUserStore users,
        IUserRoleStore assignments,
        ICredentialStore credentials,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(users, audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(assignments);
        ArgumentNullException.ThrowIfNull(credentials);
        this.assignments = assignments;
        this.credentials = credentials;
    }

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>A person cannot take this step toward another while locked out.</summary>
    protected override bool BlockedWhileLocked => true;

    protected override async Task<StaffMemberOutcome> ExecuteAsync(UserActor actor, Guid request, CancellationToken cancellationToken)
    {
        if (actor.UserUid == request)
        {
            return new StaffMemberOutcome(StaffMemberVerdict.OwnRecord, request);
        }

        User? person = Users.Find(request);
        if (person is null)
        {
            return new StaffMemberOutcome(StaffMemberVerdict.UnknownPerson, request);
        }

        if (!person.HasAppAccess)
        {
            return new StaffMemberOutcome(StaffMemberVerdict.NoChange, request);
        }

        // Checked before the administrator test so the last active administrator keeps access
        // whoever asks, including another administrator.
        if (Users.IsLastActiveAdministrator(request))
        {
            return new StaffMemberOutcome(StaffMemberVerdict.LastActiveAdministrator, request);
        }

        // Only an administrator may take the power away from an administrator.
        if (person.IsAdministrator && !IsAdministrator(actor))
        {
            return new StaffMemberOutcome(StaffMemberVerdict.NotAdministrator, request);
        }

        // Person still holds the pre-update values, which is why the administrator audit below can
        // test IsAdministrator after the write.
        Users.Update(person with { HasAppAccess = false, IsAdministrator = false, PinAsDefault = false });
        await AuditPersonAsync(actor, AuditAction.UserEdited, request, AuditValue.FromText(Line("has_app_access", "1")), AuditValue.FromText(Line("has_app_access", "0")), cancellationToken).ConfigureAwait(false);
        if (person.IsAdministrator)
        {
            await AuditPersonAsync(actor, AuditAction.RoleChanged, request, AuditValue.FromFlag(true), AuditValue.FromFlag(false), cancellationToken).ConfigureAwait(false);
        }

        // Every assignment is removed, with one event per role naming what left.
        foreach (Role role in assignments.RolesOf(request))
        {
            assignments.Unassign(request, role.Uid);
            await AuditPersonAsync(actor, AuditAction.RoleChanged, request, AuditValue.FromText(role.Name), AuditValue.Absent, cancellationToken).ConfigureAwait(false);
        }

        // Taking the access away also takes the sign-ins off, so a restored account opens with none.
        int retired = credentials.Retire(request);
        // An account with no credentials writes no credential event; the count is recorded so the
        // ledger shows how many were retired.
        if (retired > 0)
        {
            await AuditPersonAsync(
                actor,
                AuditAction.PasswordChanged,
                request,
                AuditValue.FromText(Line("credentials", retired.ToString(CultureInfo.InvariantCulture))),
                AuditValue.FromText(Line("credentials", "0")),
                cancellationToken).ConfigureAwait(false);
        }

        return new StaffMemberOutcome(StaffMemberVerdict.Accepted, request);
    }
}
