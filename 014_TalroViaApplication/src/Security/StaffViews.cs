using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>One staff member's month.</summary>
[EditionFeature(Feature.UserManagement)]
public sealed record StaffMonthFigures(
    int Sales,
    Money Worth,
    Money Discounts,
    int Voided);

/// <summary>One staff member's file: who they are, how they sign in, and how their access is bounded.</summary>
[EditionFeature(Feature.UserManagement)]
public sealed record StaffMemberFile(
    StaffRow Row,
    string Note,
    DateOnly? JoinedOn,
    bool HasPin,
    DateTimeOffset? PinSetAt,
    bool HasPassword,
    DateTimeOffset? PasswordSetAt,
    bool PinAsDefault,
    bool IsLastActiveAdministrator,
    IReadOnlyList<StaffEvent> Events);

/// <summary>
/// Builds the staff views from the directory's own data — the list, the counts, and the file.
/// </summary>
[EditionFeature(Feature.UserManagement)]
public sealed class StaffDirectory
{
    /// <summary>Recent events taken, at most, for a staff member's file.</summary>
    public const int RecentLimit = 8;

    private readonly IUserStore users;
    private readonly IUserRoleStore assignments;
    private readonly ICredentialStore credentials;
    private readonly IAuthFailureStore failures;
    private readonly ICredentialPolicyStore policies;
    private readonly IStaffActivitySource activity;
    private readonly IClock clock;
    /// <summary>
    /// Maps an instant to a business day; used both for today and for each last sign-in, so the two
    /// always use one calendar.
    /// </summary>
    private readonly Func<DateTimeOffset, DateOnly> dayOf;

    /// <summary>Builds the directory.</summary>
    /// <param name="dayOf">How instants group into days — the business calendar's, so "today" is the same one every other figure on this surface counts by.</param>
    public StaffDirectory(
        IUserStore users,
        IUserRoleStore assignments,
        ICredentialStore credentials,
        IAuthFailureStore failures,
        ICredentialPolicyStore policies,
        IStaffActivitySource activity,
        IClock clock,
        Func<DateTimeOffset, DateOnly> dayOf)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(assignments);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(failures);
        ArgumentNullException.ThrowIfNull(policies);
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(dayOf);
        this.users = users;
        this.assignments = assignments;
        this.credentials = credentials;
        this.failures = failures;
        this.policies = policies;
        this.activity = activity;
        this.clock = clock;
        this.dayOf = dayOf;
    }

    /// <summary>The directory, totalled and ordered by display name.</summary>
    public StaffList List()
    {
        // One instant is read and passed down so every row's lockout test and the today count
        // agree, even if the clock moves during the build.
        var now = clock.Effective;
        var policy = policies.Read();
        var today = dayOf(now);
        var all = users.List();
        var ids = all.Select(user => user.Uid).ToArray();
        var heldRoles = assignments.RolesOfMany(ids);
        // Lockouts and roles are read once for every id rather than per user; the indexers below
        // expect an entry for each listed user.
        var lockouts = failures.ReadMany(ids);
        var rows = all
            .Select(user => RowOf(user, now, policy, lockouts[user.Uid], heldRoles[user.Uid]))
            .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Retired staff stay in the listed rows but every total except Archived counts only rows
        // still on the list, so OnList plus Archived equals all rows.
        var onList = rows.Where(row => row.IsOnList).ToList();
        var totals = new StaffCounts(
            OnList: onList.Count,
            CanSignIn: onList.Count(row => row.CanSignIn),
            NoAppAccess: onList.Count(row => !row.HasAppAccess),
            LockedOutHere: onList.Count(row => row.IsLockedOutHere),
            Archived: rows.Count - onList.Count,
            SignedInToday: onList.Count(row => row.LastSignedInHere is { } at && dayOf(at) == today));
        // The featured lockout is the on-list row whose lock ends last; null when nobody on the
        // list is locked out at this instant.
        var withdrawn = onList.Where(row => row.IsLockedOutHere)
            .OrderByDescending(row => row.LockedOutUntil).FirstOrDefault();
        return new StaffList(rows, totals, withdrawn);
    }

    /// <summary>One person's file, or <see langword="null"/> if no such user exists.</summary>
    public StaffMemberFile? File(Guid userUid)
    {
        var user = users.Find(userUid);
        if (user is null)
        {
            // An unknown uid yields null rather than throwing, so the caller can tell a missing
            // person from a refusal.
            return null;
        }
        var pin = credentials.Find(userUid, CredentialMethod.Pin);
        var password = credentials.Find(userUid, CredentialMethod.Password);
        // The file's row is built the same way as a list row, so its name, roles and lockout match
        // the list.
        var row = RowOf(user, clock.Effective, policies.Read(), failures.Read(user.Uid), assignments.RolesOf(user.Uid));
        return new StaffMemberFile(
            row,
            Note: user.Notes,
            JoinedOn: user.StartsOn is { } day ? DateOnly.FromDayNumber(day) : null,
            HasPin: pin is not null,
            PinSetAt: pin?.SetAtEffectiveUtc,
            HasPassword: password is not null,
            PasswordSetAt: password?.SetAtEffectiveUtc,
            PinAsDefault: user.PinAsDefault,
            IsLastActiveAdministrator: users.IsLastActiveAdministrator(userUid),
            Events: activity.Recent(userUid, RecentLimit));
    }

    /// <summary>
    /// Pure projection of a user and its lockout and roles into a row; it reads no store.
    /// </summary>
    private static StaffRow RowOf(User user, DateTimeOffset now, CredentialPolicy policy, LockoutState lockout, IReadOnlyList<Role> held) =>
        new(
            user.Uid,
            Name: user.FullName.Length > 0 ? user.FullName : user.DisplayName.Length > 0 ? user.DisplayName : user.Username.Display,
            Phone: user.Phone,
            JobTitle: user.JobTitle,
            Roles: [.. held.Where(role => !role.IsArchived).Select(role => new StaffRole(role.Uid, role.Name))],
            IsAdministrator: user.IsAdministrator,
            HasAppAccess: user.HasAppAccess,
            Status: user.Status,
            LastSignedInHere: user.LastLoginAtEffectiveUtc,
            LockedOutUntil: lockout.IsLockedAt(now, policy) ? lockout.LockedUntilEffectiveUtc : null,
            FailuresHere: lockout.ConsecutiveFailures);
}

/// <summary>
/// Reads the staff directory — the list and its totals.
/// </summary>
/// <remarks>
/// Gated behind the user-management permission: a cashier without it is refused before the
/// directory is ever read.
/// </remarks>
[EditionFeature(Feature.UserManagement)]
public sealed class ViewStaffListOperation : GuardedOperation<bool, StaffList>
{
    private readonly StaffDirectory directory;

    /// <summary>Builds the operation.</summary>
    public ViewStaffListOperation(
        StaffDirectory directory,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(directory);
        this.directory = directory;
    }

    /// <summary>Seeing the staff is the same permission as listing their accounts.</summary>
    protected override PermissionKey RequiredPermission => Permissions.UserManage;

    /// <summary>Reading originates nothing, so there is nothing to claim.</summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>Not available while the register is locked.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>A refusal is recorded against the staff table.</summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.User;

    /// <inheritdoc />
    protected override Task<StaffList> ExecuteAsync(UserActor actor, bool request, CancellationToken cancellationToken) =>
        Task.FromResult(directory.List());
}

/// <summary>Reads one person's staff file behind the same permission.</summary>
[EditionFeature(Feature.UserManagement)]
public sealed class ViewStaffMemberOperation : GuardedOperation<Guid, StaffMemberFile>
{
    private readonly StaffDirectory directory;

    /// <summary>Builds the operation.</summary>
    public ViewStaffMemberOperation(
        StaffDirectory directory,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(directory);
        this.directory = directory;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.UserManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.User;

    /// <inheritdoc />
    protected override Task<StaffMemberFile?> ExecuteAsync(UserActor actor, Guid request, CancellationToken cancellationToken) =>
        Task.FromResult(directory.File(request));
}

/// <summary>
/// What a hand-over produced: the device's verdict and, where it changed, the staff member's access.
/// </summary>
[EditionFeature(Feature.UserManagement)]
public readonly record struct HandOverOutcome(HandOverVerdict Verdict, StaffMemberVerdict? Access = null);
