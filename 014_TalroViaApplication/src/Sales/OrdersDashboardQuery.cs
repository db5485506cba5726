/*
 * Serves the orders dashboard for one request: it checks whether the user may view all sales,
 * trims the requested range to the earliest business day that an optional history window allows,
 * and passes one search to the store. If the whole range ends before that day, the store is never
 * read and a zero-filled result is returned instead. Users without view-all are limited to their
 * own sales by the user filter in the search.
 */
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>Reads the orders dashboard inside the guarded-operation envelope. Users without
/// the view-all permission see only their own sales, and an optional sale-history window
/// clamps the range to its earliest business day.</summary>
public sealed class OrdersDashboardQuery : GuardedOperation<OrdersDashboardRequest, OrdersDashboardResult>
{
    private readonly IOrdersDashboardStore store;
    private readonly ISaleHistoryWindow? window;
    private readonly Currency currency;

    public OrdersDashboardQuery(IOrdersDashboardStore store, IAuditWriter audit,
        Guid branchUid, Func<Guid?> registerUid, Currency currency, ISaleHistoryWindow? window = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
        this.currency = currency;
        this.window = window;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesViewOwn;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    protected override Task<OrdersDashboardResult> ExecuteAsync(UserActor actor,
        OrdersDashboardRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        bool everyone = actor.Permissions.Has(SaleHistoryQuery.ViewAll);
        DateOnly? earliest = window?.EarliestBusinessDay();
        ReportRange range = request.Range;
        ReportRange? comparison = request.Comparison;
        bool comparisonWithheld = false;

        // Nothing in this range is readable, so the store is skipped; ComparisonDropped records
        // whether a comparison had been requested.
        if (earliest is { } origin && range.To < origin)
            return Task.FromResult(new OrdersDashboardResult(Empty(), !everyone, origin,
                ComparisonDropped: comparison is not null));
        if (earliest is { } second)
        {
            if (range.From < second)
                range = range with { From = second };
            // A comparison that starts before the earliest day is dropped whole rather than
            // trimmed like the main range, and the result flags this.
            if (comparison is { From: var comparisonStart } && comparisonStart < second)
            {
                comparison = null;
                comparisonWithheld = true;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A null user filter lets view-all users see every seller. Intra-day moments are requested
        // only when the clamped range is a single day, for example when From equals To.
        var search = new OrdersDashboardSearch(
            range.From, range.To,
            comparison?.From, comparison?.To,
            request.RegisterUid,
            everyone ? null : actor.UserUid,
            Moments: range.From == range.To);
        var result = store.Read(search);
        return Task.FromResult(new OrdersDashboardResult(
            result, !everyone, earliest,
            ComparisonDropped: comparisonWithheld));
    }

    /// <summary>
    /// Zero totals and counts in the query's currency, with empty lists, stand in for a read when
    /// the range lies outside the window.
    /// </summary>
    private OrdersDashboardRead Empty()
    {
        var zero = Money.Zero(currency);
        return new OrdersDashboardRead(zero, 0, zero,
            Array.Empty<DashboardDay>(), Array.Empty<DashboardDay>(),
            Array.Empty<DashboardMoment>(), Array.Empty<DashboardMoment>(),
            Array.Empty<DashboardPayment>());
    }
}
