using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Lists a supplier's purchase bills a page at a time, each with its lines. Only the permission
/// guard applies; refusals are audited by the guard, a successful page is never audited.
/// </summary>
[EditionFeature(Feature.PurchasesAndStock)]
public sealed class ViewCustomerBillsOperation : GuardedOperation<PurchaseBillQuery, CustomerBillsPage>
{
    private readonly IPurchaseBillReads reads;

    public ViewCustomerBillsOperation(
        IPurchaseBillReads reads,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid) : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reads);
        this.reads = reads;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    /// <summary>Two reads — the bills themselves and, in one round-trip, the lines of every bill on the page.</summary>
    protected override Task<CustomerBillsPage> ExecuteAsync(UserActor actor, PurchaseBillQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A missing or empty supplier returns the shared empty page with a total of zero, so no
        // caller ever sees every supplier's bills.
        if (request.SupplierUid is not { } customer || customer == Guid.Empty)
        {
            // No supplier, no page, and no repository read.
            return Task.FromResult(CustomerBillsPage.Empty);
        }

        // The offset is floored at zero and the limit clamped to 1..200, so a limit of 0 becomes 1
        // and 500 becomes 200; RowsOnly is forced on whatever the caller sent.
        var query = request with
        {
            RowsOnly = true,
            Offset = Math.Max(0, request.Offset),
            Limit = Math.Clamp(request.Limit, 1, 200)
        };
        // Cancellation is checked only after the bill read and before the lines read; neither read
        // is passed the token.
        var page = reads.List(query);
        cancellationToken.ThrowIfCancellationRequested();

        // The page's lines in one read rather than one read per bill.
        var items = reads.ItemsOf([.. page.Items.Select(row => row.BillUid)]);

        // Each bill beside its own lines; a bill without stored lines gets an empty set.
        IReadOnlyList<CustomerBillRow> rows =
        [
            .. page.Items
                .Select(row => new CustomerBillRow(row, items.TryGetValue(row.BillUid, out var detail) ? detail : new PurchaseBillItems(string.Empty, 0, 0)))
        ];

        // TotalCount comes from the repository, not from rows.Count, so it still counts matches
        // beyond the page.
        return Task.FromResult(new CustomerBillsPage(rows, page.TotalCount));
    }
}
