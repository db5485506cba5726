using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

/// <summary>
/// Everything the sale-detail screen (mockup <c>s167_sale_detail</c>) shows
/// for one sale.
///
/// <para><b>Narrowing is the mockup's error state:</b> a sale that is not the
/// caller's, before the held window, or simply absent is <b>the same answer</b>
/// — no sale. A distinct refusal for someone else's sale would still narrate
/// that history to whoever else can ask for this branch.</para>
/// </summary>
public sealed class SaleDetailQuery(
    ISaleHistoryStore sales,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid,
    ISaleHistoryWindow? window = null)
    : GuardedOperation<Guid, SaleDetail?>(audit, branchUid, registerUid)
{
    private readonly ISaleHistoryStore sales = sales
        ?? throw new ArgumentNullException(nameof(sales));
    private readonly ISaleHistoryWindow? window = window;

    protected override PermissionKey RequiredPermission => Permissions.SalesViewOwn;
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>A locked register refuses (see
    /// <see cref="GuardedOperation{TRequest,TResult}.BlockedWhileLocked"/>).
    /// </summary>
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    protected override Task<SaleDetail?> ExecuteAsync(
        UserActor actor,
        Guid request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The sale is loaded first and then hidden, so someone else's sale and a missing sale give
        // the same null.
        SaleDetail? detail = sales.Detail(request);
        if (detail is null)
        {
            return Task.FromResult<SaleDetail?>(null);
        }

        SaleSummary summary = detail.Document.Summary;
        // Without view-all, a sale by any other user is hidden.
        bool hidden = !actor.Permissions.Has(SaleHistoryQuery.ViewAll)
            && summary.UserUid != actor.UserUid;

        // The window check runs only for a sale not already hidden; a sale dated before the
        // window's first day is hidden even if it is the caller's own.
        if (!hidden && window?.EarliestBusinessDay() is { } held)
        {
            hidden = summary.BusinessDay < held;
        }

        return Task.FromResult(hidden ? null : detail);
    }
}
