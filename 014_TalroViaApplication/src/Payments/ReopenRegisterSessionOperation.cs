using System.Globalization;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// Opens a closed register session again. It needs the <c>RegisterReopen</c> permission and a reason.
/// It is refused while another session is still open on the same register. The close figures and the
/// close approval are cleared, the reopen count goes up, and the reopen is audited with the approver
/// as secondary actor.
/// </summary>
public sealed class ReopenRegisterSessionOperation
    : GuardedOperation<ReopenRegisterSession, RegisterSessionOutcome>
{
    private readonly IRegisterSessionStore sessions;

    internal ReopenRegisterSessionOperation(
        IRegisterSessionStore sessions,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.sessions = sessions;
    }

    protected override PermissionKey RequiredPermission => Permissions.RegisterReopen;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.RegisterSession;

    protected override async Task<RegisterSessionOutcome> ExecuteAsync(
        UserActor actor, ReopenRegisterSession request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var session = sessions.Find(request.SessionUid);
        if (session is null)
        {
            return new RegisterSessionOutcome(RegisterSessionVerdict.UnknownSession, null, Guid.Empty);
        }
        // A session that is still open cannot be reopened. This check runs before the reason
        // check, so an open session reports NotClosed even when no reason is given.
        if (session.IsOpen)
        {
            return new RegisterSessionOutcome(RegisterSessionVerdict.NotClosed, session, Guid.Empty);
        }
        // A reason made only of whitespace counts as no reason. The trimmed text is what goes into
        // the audit entry.
        if (request.Reason.Trim().Length == 0)
        {
            return new RegisterSessionOutcome(RegisterSessionVerdict.ReopenReasonRequired, session, Guid.Empty);
        }
        // Only one open session per register is allowed. When another session is open, the refusal
        // returns that session and its opener, so the caller can say who holds the register.
        var stillOpen = sessions.OpenFor(session.RegisterUid);
        if (stillOpen is not null)
        {
            return new RegisterSessionOutcome(RegisterSessionVerdict.AlreadyOpen, stillOpen, stillOpen.OpenedByUid);
        }
        var reopened = session with
        {
            ClosedByUid = null,
            ClosedAtUtc = null,
            Counted = null,
            Expected = null,
            Variance = null,
            ReopenCount = session.ReopenCount + 1,
            // Close approval belonged to that close. Reopening clears it so the next close cannot ride it.
            CloseApprovedByUid = null,
            CloseApprovedAtUtc = null,
        };
        sessions.Close(reopened);
        // The "before" text reads the original session, because the reopened copy has its figures
        // cleared. A missing count or variance is written as 0. Invariant culture keeps the
        // numbers the same on every machine, and the approver is recorded as secondary actor.
        await AuditAsync(
            actor, AuditAction.RegisterReopened, AuditEntityType.RegisterSession, session.Uid,
            AuditValue.FromText(string.Create(
                CultureInfo.InvariantCulture,
                $"closed, counted {session.Counted?.ScaledUnits ?? 0}, variance {session.Variance?.ScaledUnits ?? 0}")),
            AuditValue.FromText(string.Create(
                CultureInfo.InvariantCulture,
                $"reopened ({reopened.ReopenCount}) · {request.Reason.Trim()}")),
            cancellationToken,
            approverUid: request.ApprovedByUid).ConfigureAwait(false);
        // Guid.Empty in the third slot means no other user is involved. Only the AlreadyOpen
        // refusal fills it.
        return new RegisterSessionOutcome(RegisterSessionVerdict.Applied, reopened, Guid.Empty);
    }
}
