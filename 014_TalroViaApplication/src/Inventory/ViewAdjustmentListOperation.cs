using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Inventory;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Inventory;

/// <summary>Pages the stock-adjustment register.</summary>
/// <remarks>
/// <para>
/// <c>InventoryView</c> alone is enough to read the register — cost does not travel. <c>ProductViewCost</c>
/// is a second permission exactly as it was on the purchases page, for the same reason: the row carries a
/// valuation whether it is wanted or not, so the distinction is made here rather than being left to
/// whichever future screen remembers to make it.
/// </para>
/// </remarks>
public sealed class ViewAdjustmentListOperation : GuardedOperation<AdjustmentListRequest, AdjustmentListPage>
{
    private readonly IAdjustmentListSource source;

    public ViewAdjustmentListOperation(
        IAdjustmentListSource source,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        // A null source is refused at construction rather than on the first page request.
        ArgumentNullException.ThrowIfNull(source);

        this.source = source;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockAdjustment;

    /// <summary>
    /// Rows come back with Value cleared when the actor lacks ProductViewCost; the clamped page
    /// size and index are what the source receives.
    /// </summary>
    protected override Task<AdjustmentListPage> ExecuteAsync(UserActor actor, AdjustmentListRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Cost visibility is decided once per call from the actor's own permissions, not from
        // anything in the request, so a caller cannot ask for valuations it may not see.
        var showsCost = actor.Permissions.Has(Permissions.ProductViewCost);

        // Page size is clamped into 1..MaximumPageSize and a negative index is raised to 0 before
        // the source sees the request, so 0 becomes 1, 500 becomes 200 and -3 becomes 0.
        var page = source.Page(request with
        {
            PageSize = Math.Clamp(request.PageSize, 1, AdjustmentListRequest.MaximumPageSize),
            PageIndex = Math.Max(request.PageIndex, 0),
        });

        // `ShowsCost` is on the page in addition to being per row because the screen needs one answer for
        // its whole column, even when that column is empty.
        var shown = page with
        {
            Rows = showsCost ? page.Rows : page.Rows.Select(static row => row with { Value = null }).ToArray(),
            ShowsCost = showsCost,
        };

        return Task.FromResult(shown);
    }
}
