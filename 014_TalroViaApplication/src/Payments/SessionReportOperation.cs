using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>What the read returns: the register and what it is built from.</summary>
/// <param name="Session">
/// <c>null</c> means the UID named no register session in this database.
/// </param>
/// <param name="Totals">
/// The session's totals; empty when no session was found.
/// </param>
/// <param name="IsFinal">
/// <c>true</c> once the session is closed, <c>false</c> while it is open.
/// </param>
public readonly record struct SessionReport(
    RegisterSession? Session,
    SessionTotals Totals,
    bool IsFinal);

/// <summary>
/// Reads the report of a register session.
///
/// <para>
/// Permission-gated but not scoped to the operator's own session. A non-existent UID is not an error:
/// the result then carries <c>Session == null</c> and empty totals.
/// </para>
/// </summary>
public sealed class SessionReportOperation
    : GuardedOperation<Guid, SessionReport>
{
    private readonly IRegisterSessionStore sessions;
    private readonly ISessionTotalsQuery totals;
    private readonly Currency currency;

    internal SessionReportOperation(
        IRegisterSessionStore sessions,
        ISessionTotalsQuery totals,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        Currency currency)
        : base(audit, branchUid, registerUid)
    {
        this.sessions = sessions;
        this.totals = totals;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission => Permissions.RegisterXReport;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.RegisterSession;

    protected override Task<SessionReport> ExecuteAsync(
        UserActor actor, Guid sessionUid, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var session = sessions.Find(sessionUid);
        if (session is null)
        {
            // When no session is found, IsFinal is false, the same as for an open session. Callers
            // must check Session for null to tell the two apart. The empty totals still carry the
            // shop currency, so they format like real ones.
            return Task.FromResult(new SessionReport(null, SessionTotals.Empty(Money.Zero(currency)), false));
        }

        // An open session still gets totals, but they are running figures that may change. IsFinal
        // is what tells a reader whether they are the closed result.
        return Task.FromResult(
            new SessionReport(session, totals.Read(session.Uid, currency), IsFinal: !session.IsOpen));
    }
}
