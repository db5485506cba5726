using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

/// <summary>
/// The sale history list (mockup <c>s168_sales_history_list</c>): a paged
/// search over the same filters s161 collects.
///
/// <para><b>Narrowing restated</b>, exactly as <see cref="SaleHistoryQuery"/>
/// owes it: <c>sales.view_all</c> decides whose sales appear, server-side —
/// never by trusting a supplied staff filter. The result carries whether the
/// search was narrowed to the caller's own sales, and where the held window
/// starts (<see cref="SaleListResult.WindowStart"/>).</para>
/// </summary>
public sealed class SaleListQuery(
    ISaleHistoryStore sales,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid,
    ISaleHistoryWindow? window = null)
    : GuardedOperation<SaleSearch, SaleListResult>(audit, branchUid, registerUid)
{
    /// <summary>
    /// Null is refused at construction, before any query runs.
    /// </summary>
    private readonly ISaleHistoryStore sales = sales
        ?? throw new ArgumentNullException(nameof(sales));
    private readonly ISaleHistoryWindow? window = window;

    protected override PermissionKey RequiredPermission => Permissions.SalesViewOwn;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    protected override Task<SaleListResult> ExecuteAsync(
        UserActor actor,
        SaleSearch request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        bool viewAll = actor.Permissions.Has(SaleHistoryQuery.ViewAll);
        // Same narrowing rule as SaleHistoryQuery: without view-all the caller's user replaces any
        // requested user or users.
        SaleSearch searched = viewAll
            ? request
            : request with { UserUid = actor.UserUid, UserUids = null };

        // The same s171 window closer SaleHistoryQuery applies, read the same way
        // and for the same reason: a span reaching behind this register's held
        // window cannot be run against a store that does not have those rows.
        DateOnly? earliest = window?.EarliestBusinessDay();
        if (earliest is { } held)
        {
            if (searched.ToBusinessDay is { } asked && asked < held)
            {
                // A span wholly before the window returns an empty page with a total of zero,
                // without reading the store; WindowStart tells the screen why it is empty.
                return Task.FromResult(new SaleListResult(
                    new SalePage([], 0),
                    NarrowedToOwn: !viewAll,
                    WindowStart: held));
            }

            // An open or earlier start is clamped to the window's first day, as in
            // SaleHistoryQuery.
            if (searched.FromBusinessDay is not { } from || from < held)
            {
                searched = searched with { FromBusinessDay = held };
            }
        }

        // WindowStart is the window's first day whenever one is known, not only when the span was
        // clamped, and null when there is no window.
        return Task.FromResult(new SaleListResult(
            sales.SearchPage(searched),
            NarrowedToOwn: !viewAll,
            WindowStart: earliest));
    }
}
