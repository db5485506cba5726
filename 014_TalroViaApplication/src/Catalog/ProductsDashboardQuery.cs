/*
 * Builds the products dashboard for one branch: catalogue counts, the value of held stock, and
 * sales over a requested date range. Each part is gated by the actor's permissions. The range is
 * clipped to the earliest day the sale history window holds. If the range ends before that day,
 * the sales and cost figures are not requested from the store. A single store read feeds every
 * computation, and the earliest day is returned with the result.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

public sealed class ProductsDashboardQuery : GuardedOperation<ProductsDashboardRequest, ProductsDashboardResult>
{
    private readonly IProductsDashboardStore store;
    private readonly Func<DateOnly> businessDay;
    private readonly Guid branchUid;
    private readonly ISaleHistoryWindow? window;

    public ProductsDashboardQuery(
        IProductsDashboardStore store,
        Func<DateOnly> businessDay,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        ISaleHistoryWindow? window = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(businessDay);

        this.store = store;
        this.businessDay = businessDay;
        this.branchUid = branchUid;
        this.window = window;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<ProductsDashboardResult> ExecuteAsync(UserActor actor, ProductsDashboardRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Cost figures need the sales right as well as the profit right. The held stock value
        // depends only on ProductViewCost.
        var current = actor.Permissions.Has(Permissions.ReportViewSales);
        var withCost = current && actor.Permissions.Has(Permissions.ReportViewProfit);
        var withHeld = actor.Permissions.Has(Permissions.ProductViewCost);
        var today = this.businessDay();

        var earliest = this.window?.EarliestBusinessDay();
        // This is true only when a window exists and the range ends before its first day. For
        // example, with the earliest day at 10, a range of 5–20 is clipped to 10–20 below. A range
        // of 1–8 is left as it is, with before set to true.
        var before = earliest is { } limit && request.Range.To < limit;

        var range = request.Range;
        if (earliest is { } earliestDay && range.From < earliestDay && !before)
        {
            range = range with { From = earliestDay };
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The sales and cost flags are turned off when the range lies wholly before the window. A
        // stock scope is passed only when held stock may be shown.
        var read = this.store.Read(new ProductsDashboardSearch(
            range.From,
            range.To,
            today.AddDays(-90),
            current && !before,
            withCost && !before,
            withHeld ? new StockListScope(branchUid, false, null, null) : null,
            7));

        // Rows are computed from the catalogue with an empty stock dictionary. The same rows are
        // shared by the counts and by the tied-up value.
        var rows = ProductListComputation.Rows(read.Catalogue, new Dictionary<Guid, StockListRow>());
        var counts = ProductsDashboardComputation.Counts(read.Catalogue, rows);
        // This stays null unless the actor may see cost and the store returned held stock.
        var tiedUp = withHeld && read.Held is { } held ? ProductsDashboardComputation.TiedUp(read.Catalogue, rows, held, read.Currency) : (Money?)null;
        // Sales are computed over the clipped range, and with cost figures only when withCost is
        // true.
        var sales = current ? ProductsDashboardComputation.Sales(read, range, withCost) : null;

        return Task.FromResult(new ProductsDashboardResult(counts, tiedUp, sales, earliest));
    }
}
