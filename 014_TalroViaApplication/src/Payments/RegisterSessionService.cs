using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>Request to close (count) the open session of a register.</summary>
public readonly record struct CloseRegisterSession(Guid RegisterUid, Money Counted, string Reason, string Note, Guid? ApprovedByUid);

/// <summary>Request to reopen a closed session.</summary>
public readonly record struct ReopenRegisterSession(Guid SessionUid, string Reason, Guid? ApprovedByUid);

/// <summary>
/// Opens and closes (counted + variance) the register session of this terminal, reopens it, and reads
/// its report and history. Every operation is permission-checked and audited.
/// </summary>
public sealed class RegisterSessionService
{
    /// <param name="registerUid">
    /// The register this terminal runs (null while the terminal is unregistered).
    /// </param>
    /// <param name="currency">The branch currency — one per branch, so it is a construction dependency.</param>
    public RegisterSessionService(IRegisterSessionStore sessions, ISessionTotalsQuery totals, IIdGenerator ids,
        IClock clock, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid, Currency currency,
        Func<Money> varianceTolerance)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(totals);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(audit);
        // The currency is not null-checked here, and the operations' own constructors do not check
        // their dependencies. These guards are what protect them.
        ArgumentNullException.ThrowIfNull(varianceTolerance);
        ArgumentNullException.ThrowIfNull(registerUid);
        // Every operation shares the same register callback and branch id, so they all resolve the
        // same till for this terminal.
        Open = new OpenRegisterSessionOperation(sessions, ids, clock, audit, branchUid, registerUid, currency);
        Close = new CloseRegisterSessionOperation(sessions, totals, clock, audit, branchUid, registerUid, currency, varianceTolerance);
        Reopen = new ReopenRegisterSessionOperation(sessions, audit, branchUid, registerUid);
        Report = new SessionReportOperation(sessions, totals, audit, branchUid, registerUid, currency);
        History = new ViewSessionHistoryOperation(sessions, audit, branchUid, registerUid);
        OtherTillHistory = new ViewOtherTillHistoryOperation(sessions, audit, branchUid, registerUid);
    }

    /// <summary>Opens the till of this terminal's register — `register.open`.</summary>
    public OpenRegisterSessionOperation Open { get; }

    /// <summary>Closes (counts) the open session — `register.close`.</summary>
    public CloseRegisterSessionOperation Close { get; }

    /// <summary>Reopens a closed session.</summary>
    public ReopenRegisterSessionOperation Reopen { get; }

    /// <summary>A report for a session.</summary>
    public SessionReportOperation Report { get; }

    /// <summary>Session history — the caller's own till only — `register.xReport`.</summary>
    public ViewSessionHistoryOperation History { get; }

    /// <summary>Other tills' history — `register.viewOthers`.</summary>
    public ViewOtherTillHistoryOperation OtherTillHistory { get; }
}

/// <summary>
/// View session history of this terminal's own till. Permission `register.xReport`, origination none.
/// Without any narrowing the most recent sessions are returned; otherwise every matching session.
/// </summary>
public sealed class ViewSessionHistoryOperation : GuardedOperation<RegisterSessionFilter, IReadOnlyList<RegisterSession>>
{
    private readonly IRegisterSessionStore sessions;

    public ViewSessionHistoryOperation(IRegisterSessionStore sessions, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        this.sessions = sessions;
    }

    protected override PermissionKey RequiredPermission => Permissions.RegisterXReport;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.RegisterSession;

    protected override Task<IReadOnlyList<RegisterSession>> ExecuteAsync(UserActor actor, RegisterSessionFilter request, CancellationToken cancellationToken)
    {
        // The register is always forced to this machine's own till (never caller-supplied).
        var forced = request with { RegisterUid = OwnRegisterUid };
        // With no user filter and no time bounds, the most recent sessions are returned up to the
        // limit. Any of those fields being set switches to a full match with no recency cut.
        IReadOnlyList<RegisterSession> sessions = forced.ClosedByUid is null && forced.FromUtc is null && forced.ToUtcExclusive is null
            ? this.sessions.RecentFor(forced.RegisterUid, forced.Limit)
            : this.sessions.Matching(forced);
        return Task.FromResult(sessions);
    }
}

/// <summary>
/// Other tills' history — permission `register.viewOthers`, origination none. The filter is applied as given.
/// </summary>
public sealed class ViewOtherTillHistoryOperation : GuardedOperation<RegisterSessionFilter, IReadOnlyList<RegisterSession>>
{
    private readonly IRegisterSessionStore sessions;

    public ViewOtherTillHistoryOperation(IRegisterSessionStore sessions, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        this.sessions = sessions;
    }

    protected override PermissionKey RequiredPermission => Permissions.RegisterViewOthers;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.RegisterSession;

    /// <summary>
    /// The filter is passed to the store unchanged, so any register id, including this terminal's
    /// own, can be queried here.
    /// </summary>
    protected override Task<IReadOnlyList<RegisterSession>> ExecuteAsync(UserActor actor, RegisterSessionFilter request, CancellationToken cancellationToken) =>
        Task.FromResult(sessions.Matching(request));
}

/// <summary>
/// Open the register session (one open at a time per till) — refused unless this terminal has a register;
/// opens with the branch's currency. Permission <c>register.open</c>, origination none.
/// </summary>
public sealed class OpenRegisterSessionOperation : GuardedOperation<OpenRegisterSession, RegisterSessionOutcome>
{
    private readonly IRegisterSessionStore sessions;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly Currency currency;
    private readonly Guid branch;

    internal OpenRegisterSessionOperation(IRegisterSessionStore sessions, IIdGenerator ids, IClock clock,
        IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid, Currency currency)
        : base(audit, branchUid, registerUid)
    {
        this.sessions = sessions;
        this.ids = ids;
        this.clock = clock;
        this.currency = currency;
        branch = branchUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.RegisterOpen;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.RegisterSession;

    protected override async Task<RegisterSessionOutcome> ExecuteAsync(UserActor actor, OpenRegisterSession request, CancellationToken cancellationToken)
    {
        // A terminal with no register cannot open a till. The register is read at call time, so
        // registering the terminal later takes effect without rebuilding the service.
        if (OwnRegisterUid is var registerUid && registerUid == Guid.Empty)
        {
            return new RegisterSessionOutcome(RegisterSessionVerdict.Unregistered, null, Guid.Empty);
        }
        // Refuse a second open of this machine's own till.
        if (sessions.OpenFor(registerUid) is not null)
        {
            return new RegisterSessionOutcome(RegisterSessionVerdict.AlreadyOpen, null, Guid.Empty);
        }
        // The session opens on the float counted into the drawer, with the words spoken for it.
        sessions.Open(new RegisterSession
        {
            Uid = ids.NewId(),
            BranchUid = branch,
            RegisterUid = registerUid,
            OpenedByUid = actor.UserUid,
            OpenedAtUtc = clock.Effective,
            OpeningFloat = request.CountedFloat,
            OpeningReason = request.Reason,
            OpeningNote = request.Note,
            // The last closed session's counted close; zero at a register's first session.
            PreviousClose = sessions.LatestFor(registerUid)?.Counted ?? Money.Zero(currency),
        });
        // The audit entry has no entity id because the new session's id is not kept after it is
        // created. The approver is passed through from the request without being checked here.
        await AuditAsync(actor, AuditAction.RegisterOpened, AuditEntityType.RegisterSession, null,
            AuditValue.FromText("session.open"), AuditValue.FromText($"float {request.CountedFloat.ScaledUnits}"),
            cancellationToken, request.ApprovedByUid).ConfigureAwait(false);
        return new RegisterSessionOutcome(RegisterSessionVerdict.Applied, null, Guid.Empty);
    }
}

/// <summary>
/// Close (count) the open session. Permission <c>register.close</c>, origination none.
/// A variance beyond the tolerance requires a closing reason; the close and any variance are audited.
/// </summary>
public sealed class CloseRegisterSessionOperation : GuardedOperation<CloseRegisterSession, RegisterSessionOutcome>
{
    private readonly IRegisterSessionStore sessions;
    private readonly ISessionTotalsQuery totals;
    private readonly IClock clock;
    private readonly Currency currency;
    private readonly Func<Money> tolerance;

    internal CloseRegisterSessionOperation(IRegisterSessionStore sessions, ISessionTotalsQuery totals, IClock clock,
        IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid, Currency currency, Func<Money> varianceTolerance)
        : base(audit, branchUid, registerUid)
    {
        this.sessions = sessions;
        this.totals = totals;
        this.clock = clock;
        this.currency = currency;
        tolerance = varianceTolerance;
    }

    protected override PermissionKey RequiredPermission => Permissions.RegisterClose;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.RegisterSession;

    protected override async Task<RegisterSessionOutcome> ExecuteAsync(UserActor actor, CloseRegisterSession request, CancellationToken cancellationToken)
    {
        // The actor is dereferenced to record who closed the session, so it is checked before any
        // other work is done.
        ArgumentNullException.ThrowIfNull(actor);
        // A zero count is accepted. Only a negative count is refused, and that happens before any
        // register or session lookup.
        if (request.Counted.ScaledUnits < 0)
        {
            return new RegisterSessionOutcome(RegisterSessionVerdict.CountNotValid, null, Guid.Empty);
        }
        // The register is always this machine's own till (never caller-supplied).
        if (OwnRegisterUid is var registerUid && registerUid == Guid.Empty)
        {
            return new RegisterSessionOutcome(RegisterSessionVerdict.Unregistered, null, Guid.Empty);
        }
        // Closing needs an open session on this terminal's own register. A request whose register
        // id names another till is never used to find the session.
        if (sessions.OpenFor(registerUid) is not { } open)
        {
            return new RegisterSessionOutcome(RegisterSessionVerdict.NotOpen, null, Guid.Empty);
        }
        // Expected cash is read only after an open session is confirmed, and it is read for that
        // session's own id in the branch currency.
        var sessionTotals = totals.Read(open.Uid, currency);
        Money expected = sessionTotals.ExpectedCash;
        // Positive means more cash was counted than expected, negative means less. For example,
        // counted 10000 and expected 10250 scaled units gives a variance of -250.
        Money variance = request.Counted - expected;
        // A reason is owed when the size of the variance exceeds the tolerance, whatever its sign.
        if (Math.Abs(variance.ScaledUnits) > Math.Abs(tolerance().ScaledUnits) && request.Reason.Trim().Length == 0)
        {
            // The open session is returned with the refusal, so the caller can show it while
            // asking for a reason. Nothing has been stored or audited at this point.
            return new RegisterSessionOutcome(RegisterSessionVerdict.ClosingReasonRequired, open, Guid.Empty);
        }
        var closed = open with
        {
            ClosedByUid = actor.UserUid,
            ClosedAtUtc = clock.Effective,
            Counted = request.Counted,
            Expected = expected,
            Variance = variance,
            ClosingReason = request.Reason.Trim(),
            ClosingNote = request.Note.Trim(),
            CloseApprovedByUid = request.ApprovedByUid,
            CloseApprovedAtUtc = request.ApprovedByUid is null ? null : clock.Effective,
        };
        // The close is stored before it is audited. If auditing then fails, the session still
        // stays closed.
        sessions.Close(closed);
        await AuditAsync(actor, AuditAction.RegisterClosed, AuditEntityType.RegisterSession, closed.Uid,
            AuditValue.FromText(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"expected {expected.ScaledUnits}")),
            AuditValue.FromText(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"counted {request.Counted.ScaledUnits}, variance {variance.ScaledUnits}")),
            cancellationToken, request.ApprovedByUid).ConfigureAwait(false);
        // The second audit entry is written only for a nonzero variance. A close where the count
        // matches exactly produces a single entry.
        if (variance.ScaledUnits != 0)
        {
            await AuditAsync(actor, AuditAction.CashVarianceRecorded, AuditEntityType.RegisterSession, closed.Uid,
                AuditValue.FromText(expected.ScaledUnits.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                AuditValue.FromText(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{request.Counted.ScaledUnits} at close · {request.Reason.Trim()}")),
                cancellationToken, request.ApprovedByUid).ConfigureAwait(false);
        }
        return new RegisterSessionOutcome(RegisterSessionVerdict.Applied, closed, Guid.Empty);
    }
}
