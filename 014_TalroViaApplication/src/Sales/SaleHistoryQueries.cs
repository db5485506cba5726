using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

/// <summary>
/// What a <see cref="SaleHistoryQuery"/> hands back. The page AND the fact
/// that the request was first narrowed to its own work (mockup
/// <c>s168_sales_history_list</c>): a caller without <c>sales.view_all</c>
/// searching for someone else's name still gets <c>NarrowedToOwn = true</c>, so
/// "no matches" is distinguishable from "not theirs to see".
/// </summary>
public readonly record struct SaleSearchResult(
    IReadOnlyList<SaleSummary> Matches,
    bool NarrowedToOwn,
    bool OutsideHistoryWindow = false);

/// <summary>
/// The sale-history search (mockup <c>s161</c> / <c>s168</c> / <c>s171</c>):
/// every sale matching the caller's filters, gated on <c>sales.view_own</c>,
/// and narrowed to the caller's own sales when they may not view all.
///
/// <para><b>Who sees whose sales</b> is server-computed: a client-supplied staff
/// filter is no boundary at all. The search's user is pinned to
/// <c>actor.UserUid</c> unless the caller may see all, and a caller-supplied
/// name is honoured ONLY in the all-sales case.</para>
///
/// <para><see cref="BlockedWhileLocked"/> stays <c>true</c>: a locked register
/// refuses history like every other operation.</para>
/// </summary>
public sealed class SaleHistoryQuery
    : GuardedOperation<SaleSearch, SaleSearchResult>
{
    private readonly ISaleHistoryStore sales;
    private readonly ISaleHistoryWindow? window;

    public SaleHistoryQuery(
        ISaleHistoryStore sales,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        ISaleHistoryWindow? window = null)
        : base(audit, branchUid, registerUid)
    {
        // The store is required; the window may be absent, in which case no date is clamped and
        // nothing is reported as outside the held history.
        ArgumentNullException.ThrowIfNull(sales);

        this.sales = sales;
        this.window = window;
    }

    /// <summary>The caller's own sales require nothing; this gates history
    /// generally (the mockup's <c>sales.view_own</c> subtitle).</summary>
    protected override PermissionKey RequiredPermission => Permissions.SalesViewOwn;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    /// <summary>
    /// <c>sales.view_all</c> — whose sales the caller may see rather than whether
    /// they may open the screen.
    /// </summary>
    public static PermissionKey ViewAll { get; } = PermissionKey.For("sales.view_all");

    protected override Task<SaleSearchResult> ExecuteAsync(
        UserActor actor,
        SaleSearch request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Whose sales appear is decided here from the caller's permissions, never from the
        // request's own staff filter.
        bool viewAll = actor.Permissions.Has(ViewAll);
        // Without view-all the request's user is overwritten with the caller and any list of users
        // is dropped, so a supplied name or set of staff cannot widen the search.
        SaleSearch searched = viewAll
            ? request
            : request with { UserUid = actor.UserUid, UserUids = null };

        // s171, second row: "Window reached — older history needs sync". The
        // offline store holds only part of the history, so a date span is read
        // against the window rather than run against a store that would answer
        // "no matches" for work it simply does not have.
        DateOnly? earliest = window?.EarliestBusinessDay();
        if (earliest is { } held)
        {
            // Kept before any clamping so the outside-window probe asks the span as the caller
            // gave it, with the same narrowing applied.
            SaleSearch unclamped = searched;

            // Everything asked for sits before the window: absence is a fact
            // about what is not held, not about the span.
            if (searched.ToBusinessDay is { } asked && asked < held)
            {
                // A span ending before the held window returns an empty page without running the
                // window search; only the probe reads the store. Example: window from the 10th and
                // a span of the 1st to the 5th gives no rows, with OutsideHistoryWindow true only
                // if such a sale exists at all.
                return Task.FromResult(new SaleSearchResult(
                    [],
                    NarrowedToOwn: !viewAll,
                    OutsideHistoryWindow: ExistsOutsideWindow(unclamped)));
            }

            // A missing or earlier start is raised to the window's first day, so a span of the 1st
            // to the 20th against a window from the 10th runs as the 10th to the 20th.
            if (searched.FromBusinessDay is not { } from || from < held)
            {
                // An open-ended lower bound is clamped to the window instead of
                // left to reach behind it.
                searched = searched with { FromBusinessDay = held };
            }

            IReadOnlyList<SaleSummary> windowed = sales.Search(searched);
            // The flag is only ever set when the clamped search came back empty; a non-empty page
            // never reports rows outside the window, even if more exist behind it.
            return Task.FromResult(new SaleSearchResult(
                windowed,
                NarrowedToOwn: !viewAll,
                // An empty clamped result is probed with the span as asked:
                // either nothing matched at all, or matching sales exist
                // outside the window.
                OutsideHistoryWindow: windowed.Count == 0 && ExistsOutsideWindow(unclamped)));
        }

        // With no window known, the search runs unclamped and nothing is ever reported as outside
        // the history.
        return Task.FromResult(new SaleSearchResult(
            sales.Search(searched),
            NarrowedToOwn: !viewAll,
            OutsideHistoryWindow: false));
    }

    /// <summary>
    /// Reads through the same store, so this only finds sales the store can return for the
    /// unclamped span.
    /// </summary>
    private bool ExistsOutsideWindow(SaleSearch asked)
    {
        // Same filters, same narrowing, the span as asked. One row is the
        // whole question.
        return sales.Search(asked with { Limit = 1 }).Count > 0;
    }
}

/// <summary>
/// The most recent sale, narrowed to the caller's own unless they may view all.
/// </summary>
public sealed class LastSaleQuery(
    ISaleHistoryStore sales,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<bool, SaleSummary>(audit, branchUid, registerUid)
{
    /// <summary>
    /// Null is refused at construction so a missing store fails at wiring rather than on the first
    /// lookup.
    /// </summary>
    private readonly ISaleHistoryStore sales = sales
        ?? throw new ArgumentNullException(nameof(sales));

    protected override PermissionKey RequiredPermission => Permissions.SalesViewOwn;
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// A locked register refuses — see <see cref="GuardedOperation{TRequest,TResult}.BlockedWhileLocked"/>
    /// for the whole rule.
    /// </summary>
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    protected override Task<SaleSummary?> ExecuteAsync(
        UserActor actor,
        bool request,
        CancellationToken cancellationToken)
    {
        // Unlike the search queries, no held-window check is applied here.
        ArgumentNullException.ThrowIfNull(actor);

        // Own-sales narrowing is the same server-side rule as SaleHistoryQuery.
        Guid? narrowed = actor.Permissions.Has(SaleHistoryQuery.ViewAll)
            ? null
            : actor.UserUid;

        // A null user asks for the latest sale of anyone; otherwise only the caller's own.
        return Task.FromResult(sales.Last(narrowed));
    }
}

/// <summary>
/// What a history list comes back as: the page, plus the two facts the screen
/// owes the operator and cannot derive from it — that the list was first
/// narrowed to their own sales, and where the history this register holds
/// starts. The second is the s171 "Window reached" closer: the operator who
/// asked for a span reaching behind it must learn the list is bounded, never be
/// left to believe the register simply has no more sales.
/// </summary>
public readonly record struct SaleListResult(
    SalePage Page,
    bool NarrowedToOwn,
    DateOnly? WindowStart);

/// <summary>
/// One pickable entry a history filter resolved its label from: the user's
/// <i>Uid</i>, which is what a filter binds to, beside the name it renders.
/// </summary>
public sealed record SaleHistoryChoice(Guid Uid, string Name);
