using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

/// <summary>
/// A completed sale together with what on it can still be returned.
/// </summary>
/// <param name="Document">The sale, or <c>null</c> when it is not one to use.</param>
/// <param name="RemainingByLine">Per-sale-line units still returnable.</param>
/// <remarks>The remaining map sits beside the sale rather than inside it because the sale is the immutable fact and
/// stays one.</remarks>
public readonly record struct ReturnableSale(SaleHistoryDocument? Document,
    IReadOnlyDictionary<Guid, long> RemainingByLine)
{
    /// <summary>The per-line units still returnable; an empty map when none was given.</summary>
    public IReadOnlyDictionary<Guid, long> Remaining => RemainingByLine ?? new Dictionary<Guid, long>();
}

/// <summary>
/// Looks up a completed sale for the return window.
/// </summary>
/// <remarks>Inherits the boundary rather than only the permission — the resolved remaining map is a money-free value
/// and needs no de-branding.</remarks>
public sealed class ReturnableSaleQuery : GuardedOperation<Guid, ReturnableSale>
{
    private readonly ISaleHistoryStore sales;
    private readonly IReturnStore returns;
    private readonly ISaleHistoryWindow? window;

    public ReturnableSaleQuery(ISaleHistoryStore sales, IReturnStore returns, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, ISaleHistoryWindow? window = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(returns);
        this.sales = sales;
        this.returns = returns;
        this.window = window;
    }

    protected override TalroVia.Application.Security.PermissionKey RequiredPermission => Permissions.SalesViewOwn;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.ReturnDocument;

    protected override Task<ReturnableSale> ExecuteAsync(UserActor actor, Guid request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The sale may be cleared by the permission or period checks below, and the result is then
        // the same empty answer as a sale that does not exist, so the caller cannot tell the cases
        // apart.
        var doc = sales.Find(request);

        // Reuses the sale history's view boundary: the same permission that lists other cashiers'
        // sales is the one that lets this clerk return them. A clerk who cannot browse Sales History
        // has already been refused at surface build.
        if (doc is not null && !actor.Permissions.Has(SaleHistoryQuery.ViewAll)
            && doc.Summary.UserUid != actor.UserUid)
            doc = null;

        // The return period is a business rule the queue enforces; the window only hides what older
        // sales cannot do. A sale outside the window resolves to nothing, so a non-UI caller is refused
        // on exactly the same grounds.
        if (doc is not null && window?.EarliestBusinessDay() is { } earliest && doc.Summary.BusinessDay < earliest)
            doc = null;

        // A fresh empty map rather than null keeps Remaining and direct readers of RemainingByLine
        // from failing.
        if (doc is null)
            return Task.FromResult(new ReturnableSale(null, new Dictionary<Guid, long>()));

        var remaining = new Dictionary<Guid, long>();
        foreach (var line in doc.Lines)
        {
            // Every line of the sale gets an entry, including lines with nothing left, so a
            // missing key means the line is not on this sale.
            var returned = returns.ReturnedScaledUnits(line.Uid);
            // Clamped at zero so returns that already exceed the sold quantity never show as a
            // negative amount left; for example, 5000 sold and 6000 returned gives 0.
            remaining[line.Uid] = Math.Max(0, line.Quantity.ScaledUnits - returned);
        }
        return Task.FromResult(new ReturnableSale(doc, remaining));
    }
}
