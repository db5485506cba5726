using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// Writes out the fields of a person's record that can change: the full name, the phone number, the
/// job title, the note and the date they started.
///
/// <para><b>The login handle is left alone.</b> People log in with it; only the full name and the
/// other details are editable.</para>
///
/// <para>The display name follows the full name when it is empty or still the same as the full
/// name, and is left alone once it differs.</para>
/// </summary>
[EditionFeature(Feature.Staff)]
public sealed class EditStaffDetailsOperation : StaffMemberOperation<StaffMemberDetails>
{
    public EditStaffDetailsOperation(IUserStore users, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(users, audit, branchUid, registerUid, branchRole) { }

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;

    protected override async Task<StaffMemberOutcome> ExecuteAsync(UserActor actor, StaffMemberDetails request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Checked in this order: unknown person, then archived, then missing name; each returns
        // the person's uid with its verdict.
        if (Users.Find(request.UserUid) is not { } user)
            return new StaffMemberOutcome(StaffMemberVerdict.UnknownPerson, request.UserUid);

        // Archived people are not edited.
        if (user.Status == UserStatus.Archived)
            return new StaffMemberOutcome(StaffMemberVerdict.Archived, request.UserUid);

        var fullName = request.FullName?.Trim() ?? string.Empty;
        if (fullName.Length == 0)
            return new StaffMemberOutcome(StaffMemberVerdict.NameRequired, request.UserUid);

        var edited = user with
        {
            FullName = fullName,
            DisplayName = user.DisplayName.Length == 0 || user.DisplayName == user.FullName ? fullName : user.DisplayName,
            Phone = request.Phone.Trim(),
            JobTitle = request.JobTitle.Trim(),
            Notes = request.Note.Trim(),
            StartsOn = request.JoinedOn?.DayNumber
        };

        // The record says what was and is, field by field.
        var before = new List<string>();
        var after = new List<string>();
        Compare("full_name", user.FullName, edited.FullName);
        Compare("display_name", user.DisplayName, edited.DisplayName);
        Compare("phone", user.Phone, edited.Phone);
        Compare("job_title", user.JobTitle, edited.JobTitle);
        Compare("notes", user.Notes, edited.Notes);
        // Dates are compared as yyyy-MM-dd text, and a missing date becomes empty text, so null to
        // null is no change.
        Compare("starts_on", DayText(user.StartsOn), DayText(edited.StartsOn));

        // Trimmed values that match the stored ones count as no change, so nothing is written or
        // audited.
        if (before.Count == 0)
            return new StaffMemberOutcome(StaffMemberVerdict.NoChange, request.UserUid);

        Users.Update(edited);

        // Before and after hold only the changed fields, one field=value line each, in the same
        // order on both sides; for example "phone=123" before and "phone=456" after.
        await AuditPersonAsync(actor, AuditAction.UserEdited, request.UserUid,
            AuditValue.FromText(string.Join('\n', before)), AuditValue.FromText(string.Join('\n', after)), cancellationToken).ConfigureAwait(false);

        return new StaffMemberOutcome(StaffMemberVerdict.Accepted, request.UserUid);

        // Ordinal comparison, so a change of case alone still counts as a change and is audited.
        void Compare(string field, string was, string now)
        {
            if (string.Equals(was, now, StringComparison.Ordinal)) return;
            before.Add(Line(field, was));
            after.Add(Line(field, now));
        }
    }

    /// <summary>The date alone, as <c>yyyy-MM-dd</c>; empty when there is none.</summary>
    private static string DayText(int? dayNumber) => dayNumber is { } day
        ? DateOnly.FromDayNumber(day).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
        : string.Empty;
}
