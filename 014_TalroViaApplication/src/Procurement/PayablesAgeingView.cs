using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Buckets may be null. Read Rows, which never is.
/// </summary>
public readonly record struct PayablesAgeingView(
    IReadOnlyList<AgeingBucket>? Buckets, Money Total, bool Truncated)
{
    /// <summary>
    /// A null Buckets reads as an empty list, so callers never need a null check.
    /// </summary>
    public IReadOnlyList<AgeingBucket> Rows => Buckets ?? [];
}

/// <summary>
/// What is still owed, and for how long it has been.
/// <para>
/// The guard set is a permission, a Lock check, then <c>OriginationClass.None</c> so the binding
/// pair is not demanded.
/// </para>
/// </summary>
/// <remarks>
/// The read mutates nothing.
/// </remarks>
public sealed class ViewPayablesAgeingOperation
    : GuardedOperation<AgeingQuery, PayablesAgeingView>
{
    private readonly IPurchaseBillStore bills;
    private readonly Func<IReadOnlyList<int>> boundaries;
    private readonly Currency currency;

    public ViewPayablesAgeingOperation(
        IPurchaseBillStore bills, Func<IReadOnlyList<int>> boundaries,
        IAuditWriter audit, Currency currency, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(boundaries);
        ArgumentNullException.ThrowIfNull(audit);

        this.bills = bills;
        this.boundaries = boundaries;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;

    // Refusals are recorded against the supplier, the record the report is about.
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

    protected override Task<PayablesAgeingView> ExecuteAsync(
        UserActor actor, AgeingQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // One row past the cap, so a report over the cap is flagged as truncated rather than
        // being a silent under-count.
        IReadOnlyList<ListedBill> page = bills.Matching(
            BillQuery.All(request.Limit + 1), request.AsOfUtc);

        // With Limit 50, a page of 51 rows sets truncated and a page of exactly 50 does not.
        bool truncated = page.Count > request.Limit;

        // Only balances that are still open are aged, and no more than the limit.
        var open = new List<BillBalance>(page.Count);

        foreach (ListedBill listed in page)
        {
            // Void bills are excluded.
            if (listed.Status is not BillStatus.Voided)
            {
                if (listed.Balance.IsOpen)
                {
                    open.Add(listed.Balance);
                }
            }

            // Stops once Limit open balances are gathered, so the extra probe row is never aged.
            // With Limit 50, no more than 50 balances reach PayablesAgeing.
            if (open.Count >= request.Limit)
            {
                break;
            }
        }

        // The boundaries delegate is called on every run, so a changed boundary set applies from
        // the next report without rebuilding the operation.
        IReadOnlyList<AgeingBucket> curve = PayablesAgeing.Of(
            open, boundaries(), request.AsOfUtc, currency);

        // Starts at zero in the report currency, so an empty curve gives a zero total, not an
        // error.
        Money total = Money.Zero(currency);

        foreach (AgeingBucket bucket in curve)
        {
            total += bucket.Total;
        }

        return Task.FromResult(new PayablesAgeingView(curve, total, truncated));
    }
}
