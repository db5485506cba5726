using System.Globalization;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>Clears a person's recorded wrong-guess count.</summary>
/// <remarks>
/// The act that admits somebody whose count reached the threshold: without it an administrator's only
/// recourse against a mistaken reading would be to refuse an attempt the PIN might have passed, which
/// leaves them exactly where the threshold left them.
/// </remarks>
[EditionFeature(Feature.Permissions)]
public sealed class UnlockStaffMemberOperation : StaffMemberOperation<Guid>
{
    private readonly IAuthFailureStore failures;

    public UnlockStaffMemberOperation(
        IUserStore users,
        IAuthFailureStore failures,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(users, audit, branchUid, registerUid, branchRole: null)
    {
        ArgumentNullException.ThrowIfNull(failures);
        this.failures = failures;
    }

    /// <summary>
    /// Unlike access changes this step is not coordinator-only, while a locked-out actor is still
    /// refused.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>A person cannot take this step while locked out.</summary>
    protected override bool BlockedWhileLocked => true;

    protected override async Task<StaffMemberOutcome> ExecuteAsync(UserActor actor, Guid request, CancellationToken cancellationToken)
    {
        if (Users.Find(request) is null)
        {
            return new StaffMemberOutcome(StaffMemberVerdict.UnknownPerson, request);
        }

        LockoutState state = failures.Read(request);
        // A person with no recorded lockout is NoChange and writes no audit event, so repeated
        // unlocks leave one record.
        if (state == LockoutState.None)
        {
            return new StaffMemberOutcome(StaffMemberVerdict.NoChange, request);
        }

        failures.Write(request, LockoutState.None);
        await AuditPersonAsync(
            actor,
            AuditAction.UserEdited,
            request,
            AuditValue.FromText(Line("lockout_failures", state.ConsecutiveFailures.ToString(CultureInfo.InvariantCulture))),
            AuditValue.FromText(Line("lockout_failures", "0")),
            cancellationToken).ConfigureAwait(false);
        return new StaffMemberOutcome(StaffMemberVerdict.Accepted, request);
    }
}
