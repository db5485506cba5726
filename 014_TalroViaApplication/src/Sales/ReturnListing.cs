using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

/// <summary>
/// A <see cref="ReturnListResult"/> is the page of completed returns for the Returns screen
/// together with the bounds the screen needs to show that an older return was not found
/// (the effective window) and the return reasons the reason filter offers.
/// </summary>
public sealed record ReturnListResult(
    ReturnHistoryPage Page,
    bool NarrowedToOwn,
    DateOnly? WindowStart,
    IReadOnlyList<string>? Reasons = null);

/// <summary>
/// <see cref="ReturnListQuery"/> answers the Returns screen's search, refund-method and
/// reason filters for one page. <c>Permission: </c>
/// <see cref="Permissions.OrderView"/> <c>(+ own narrowing)</c>.
/// </summary>
public sealed class ReturnListQuery : GuardedOperation<ReturnHistorySearch, ReturnListResult>
{
    private readonly IReturnHistoryStore store;
    private readonly ISaleHistoryWindow? window;

    public ReturnListQuery(IReturnHistoryStore store, IAuditWriter audit,
        Guid branchUid, Func<Guid?> registerUid, ISaleHistoryWindow? window = null)
        : base(audit, branchUid, registerUid)
    {
        // The store is required, while the window is optional. Without a window, nothing is hidden
        // for age.
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
        this.window = window;
    }

    /// <summary>
    /// Listing only reads and originates nothing. It is still refused while the register is locked,
    /// and a refusal is audited against the Return entity.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.OrderView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.ReturnDocument;

    protected override Task<ReturnListResult> ExecuteAsync(UserActor actor,
        ReturnHistorySearch request, CancellationToken cancellationToken)
    {
        var seesAll = actor.Permissions.Has(SaleHistoryQuery.ViewAll);
        var seesOwn = actor.Permissions.Has(Permissions.SalesViewOwn);
        // With no window configured this is null, and no lower bound is applied to the search or
        // the reasons.
        var windowStart = window?.EarliestBusinessDay();

        // Without a view permission, or with an explicit date range ending before the
        // effective window, the page is empty rather than an over-reaching store scan.
        if (!(seesAll || seesOwn)
            || windowStart is { } boundary
               && request.ToBusinessDay is { } to
               && to < boundary)
        {
            // The empty page still reports the narrowing and the window start, so the screen can
            // explain why nothing is shown.
            return Task.FromResult(new ReturnListResult(
                new ReturnHistoryPage(Array.Empty<ReturnHistoryRow>(), 0),
                NarrowedToOwn: !seesAll, windowStart));
        }

        // Staff without the view-all permission are narrowed to their own returns: the actor's UID
        // replaces any requested user, and the UID list is cleared so it cannot widen the search
        // again.
        var search = seesAll ? request : request with
        {
            UserUid = actor.UserUid,
            UserUids = null,
        };
        // The start of the range is raised to the window start when it is missing or earlier. For
        // example, with a window starting 1 March, a request from 10 February searches from 1
        // March, and a request from 5 March stays as asked.
        if (windowStart is { } start
            && (search.FromBusinessDay is not { } from || from < start))
        {
            search = search with { FromBusinessDay = start };
        }

        // This is the last cancellation check before the store call. The store calls are
        // synchronous, so cancellation is not observed while they run.
        cancellationToken.ThrowIfCancellationRequested();
        var page = store.SearchReturns(search);

        // The reason list is derived from the stored data: only for the screen's first
        // load, and only within the permission and the window.
        IReadOnlyList<string>? reasons = request.RowsOnly
            ? null
            : store.ReturnReasons(seesAll ? null : actor.UserUid, windowStart);

        return Task.FromResult(new ReturnListResult(
            page,
            NarrowedToOwn: !seesAll,
            WindowStart: windowStart,
            Reasons: reasons));
    }
}

/// <summary>
/// <see cref="ReturnDetailQuery"/> reads one return from its immutable header and lines
/// (never the sale's current lines), with the same own/window addressability as sales.
/// <c>Permission: </c><see cref="Permissions.OrderView"/> <c>(+ own narrowing)</c>.
/// </summary>
public sealed class ReturnDetailQuery : GuardedOperation<Guid, ReturnHistoryDetail>
{
    private readonly IReturnHistoryStore store;
    private readonly ISaleHistoryWindow? window;

    public ReturnDetailQuery(IReturnHistoryStore store, IAuditWriter audit,
        Guid branchUid, Func<Guid?> registerUid, ISaleHistoryWindow? window = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
        this.window = window;
    }

    protected override PermissionKey RequiredPermission => Permissions.OrderView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.ReturnDocument;

    protected override Task<ReturnHistoryDetail?> ExecuteAsync(UserActor actor,
        Guid request, CancellationToken cancellationToken)
    {
        var seesAll = actor.Permissions.Has(SaleHistoryQuery.ViewAll);
        // Without either view permission the store is never called.
        if (!seesAll && !actor.Permissions.Has(Permissions.SalesViewOwn))
        {
            return Task.FromResult<ReturnHistoryDetail?>(null);
        }

        // The store call is synchronous, so this is the only point where cancellation is observed.
        cancellationToken.ThrowIfCancellationRequested();
        var detail = store.ReturnDetail(request);

        // A return outside the caller's reach comes back as null, exactly as a missing one does,
        // so its existence is not revealed. Both the owner check and the window check use the
        // stored header.
        var outOfReach = detail is not null
            && (!seesAll && detail.Header.UserUid != actor.UserUid
                || window?.EarliestBusinessDay() is { } boundary
                    && detail.Header.BusinessDay < boundary);

        return Task.FromResult(outOfReach ? null : detail);
    }
}
