using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The receiving desk's request: what to list and whose clock to judge an overdue date by.
/// <para>
/// <paramref name="AsOfUtc"/> is supplied, never read from the wall clock inside the operation.
/// </para>
/// </summary>
public readonly record struct BillQueryRequest(BillQuery Query, DateTimeOffset AsOfUtc);

/// <summary>
/// Bills may be null. Rows turns that into an empty list.
/// </summary>
public readonly record struct BillListView(IReadOnlyList<ListedBill>? Bills)
{
    public IReadOnlyList<ListedBill> Rows => Bills ?? [];
}

/// <summary>
/// The receiving desk's list of bills.
/// <para>
/// The guard set is a permission, a Lock check, then <c>OriginationClass.None</c> so the pair is
/// not demanded.
/// </para>
/// </summary>
/// <remarks>
/// Read-only.
/// </remarks>
public sealed class ViewBillsOperation : GuardedOperation<BillQueryRequest, BillListView>
{
    private readonly IPurchaseBillStore bills;

    public ViewBillsOperation(
        IPurchaseBillStore bills, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Audit is checked here as well as being passed to the base, so a missing writer fails at
        // construction.
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(audit);
        this.bills = bills;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;

    // Refusals are recorded against the supplier, the record the list is about.
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

    protected override Task<BillListView> ExecuteAsync(
        UserActor actor, BillQueryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The query is passed as given, with no extra probe row, so this list has no truncated
        // flag. AsOfUtc goes straight to the store, so overdue status is judged by the caller's
        // clock.
        IReadOnlyList<ListedBill> listed = bills.Matching(request.Query, request.AsOfUtc);
        return Task.FromResult(new BillListView(listed));
    }
}
