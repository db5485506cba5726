using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Customers;

/// <summary>
/// The customer profile's Returns tab — the originals THIS CUSTOMER brought back. It makes NO
/// span decision and NO permission decision of its own: the list underneath is ONE guarded
/// operation that spans on <see cref="ReturnListQuery.BranchesForHistoryAsync"/>, withholds the
/// financial fields when the caller is not self-fiscal (<c>FullView = false</c> — the return's
/// refund VALUE is data classed as financial), and counts only still-visible
/// originals. So a window of 200 can genuinely read short of <c>TotalMatches</c> here exactly as
/// it does on the return log. Read-only and guarded on <c>order:view</c> like every other cashier
/// surface shown on the Customers module — no profile-mutating and no money-moving permission.
/// </summary>
public sealed class ViewCustomerReturnsOperation
    : GuardedOperation<CustomerHistoryQuery, CustomerReturnsPage>
{
    private readonly ReturnListQuery list;
    private readonly ICustomerHistoryReads reads;

    public ViewCustomerReturnsOperation(
        ReturnListQuery list,
        ICustomerHistoryReads reads,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(reads);
        this.list = list;
        this.reads = reads;
    }

    protected override PermissionKey RequiredPermission => Permissions.OrderView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.ReturnDocument;

    protected override async Task<CustomerReturnsPage> ExecuteAsync(
        UserActor actor,
        CustomerHistoryQuery request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // An empty customer matches nothing — and the anonymous / walk-in party is defined as
        // having NO returns. Both answers are certain without another read.
        if (request.CustomerUid == Guid.Empty || request.CustomerUid == CustomerSeeding.WalkInUid)
        {
            return CustomerReturnsPage.Empty;
        }

        // The window is forced into 1..200: a zero or negative limit still asks for one row, and
        // anything above 200 asks for 200, so a page can hold fewer rows than TotalMatches.
        var bounded = Math.Clamp(request.Limit, 1, 200);
        // A negative offset is read as the start of the list rather than passed on.
        var offset = Math.Max(0, request.Offset);
        var customer = (Guid?)request.CustomerUid;
        // A null search text is treated as empty, and surrounding spaces are dropped so a blank
        // box matches like no text at all.
        var text = (request.Text ?? string.Empty).Trim();

        var search = new ReturnHistorySearch(
            bounded,
            offset,
            CustomerUid: customer,
            Number: text,
            FromBusinessDay: request.From,
            ToBusinessDay: request.To);

        var outcome = await list.InvokeAsync(actor, search, cancellationToken).ConfigureAwait(false);
        // Any guard verdict other than Executed, or an executed call with no result, shows as an
        // empty page rather than an error, so the tab never exposes why the list was withheld.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
        {
            return CustomerReturnsPage.Empty;
        }

        var listed = outcome.Result;
        // Cancellation is checked after the guarded list returns and before the item read, so a
        // cancelled request does no further reading.
        cancellationToken.ThrowIfCancellationRequested();

        // Item COUNTS join only the rows the guard's span already admitted — a second read
        // elsewhere could disagree about whether a sale was visible.
        var items = reads.ReturnItems(listed.Page.Rows.Select(row => row.Uid).ToList());

        // A return with no entry in the item summaries still gets a row, with empty text and a
        // count of zero, so every listed return stays visible even when its items are missing.
        var pageRows = listed.Page.Rows
            .Select(row => new CustomerReturnRow(
                row,
                items.TryGetValue(row.Uid, out var summary) ? summary : new CustomerReturnItems(string.Empty, 0)))
            .ToList();

        // Total, narrowing and window start come from the guarded list unchanged, so this page
        // reports exactly what the list decided.
        return new CustomerReturnsPage(pageRows, listed.Page.TotalMatches, listed.NarrowedToOwn, listed.WindowStart);
    }
}
