using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// Records a person whose employment is run from this till. Names are not unique, so the login
/// handle is worked out here from the full name, avoiding any handle already reserved or taken,
/// rather than asked of whoever is typing.
///
/// <para>Once the record is written, the handle is reserved in <see cref="IUsernameReservationStore" />
/// against the new person.</para>
///
/// <para>The new person is given no app access and no PIN.</para>
/// </summary>
[EditionFeature(Feature.Staff)]
public sealed class CreateStaffMemberOperation : StaffMemberOperation<NewStaffMember>
{
    private readonly IUsernameReservationStore reservations;
    private readonly IIdGenerator ids;
    private readonly Guid branchUid;

    public CreateStaffMemberOperation(IUserStore users, IUsernameReservationStore reservations, IIdGenerator ids,
        IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(users, audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(reservations);
        ArgumentNullException.ThrowIfNull(ids);
        this.reservations = reservations;
        this.ids = ids;
        this.branchUid = branchUid;
    }

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// Returns NameRequired with no uid, since nothing has been created yet.
    /// </summary>
    protected override async Task<StaffMemberOutcome> ExecuteAsync(UserActor actor, NewStaffMember request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null or all-blank name trims to empty and is refused before any handle is generated or
        // any record is written.
        var fullName = request.FullName?.Trim() ?? string.Empty;
        if (fullName.Length == 0)
            return new StaffMemberOutcome(StaffMemberVerdict.NameRequired, null);

        // Generated rather than asked: the handle is a working detail, and two people are never
        // asked to agree on one.
        var username = StaffUsernames.Generate(fullName,
            normalised => reservations.IsReserved(normalised) || Users.FindByUsername(normalised) is not null);

        // A new person starts active but with no app access, no PIN as default and no
        // administrator rights; access is given separately.
        var user = new User
        {
            Uid = ids.NewId(),
            Username = username,
            BranchUid = branchUid,
            IsAdministrator = false,
            PinAsDefault = false,
            Status = UserStatus.Active,
            HasAppAccess = false,
            FullName = fullName,
            DisplayName = fullName,
            Phone = request.Phone.Trim(),
            JobTitle = request.JobTitle.Trim(),
            Notes = request.Note.Trim(),
            StartsOn = request.JoinedOn?.DayNumber
        };

        Users.Add(user);
        // Reserved only after the record is added, so the reservation always points at a person
        // who exists; the check above treats a reserved handle and a handle already on a user
        // alike as taken.
        reservations.Reserve(username.Normalised, user.Uid);

        // The creation entry has no before value, and its after value is the display form of the
        // handle rather than the normalised one.
        await AuditPersonAsync(actor, AuditAction.UserCreated, user.Uid, AuditValue.Absent,
            AuditValue.FromText(username.Display), cancellationToken).ConfigureAwait(false);

        return new StaffMemberOutcome(StaffMemberVerdict.Accepted, user.Uid);
    }
}
