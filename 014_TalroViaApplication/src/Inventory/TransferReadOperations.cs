/*
 * Lists stock transfers for a given scope and count. The request is passed straight to the
 * transfer store after the limit is bounded, and the call requires only the general inventory view
 * permission. Reading writes nothing.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Application.Security;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The request holds the list scope and the largest number of transfers wanted; the limit is
/// bounded before use.
/// </summary>
[EditionFeature(Feature.StockTransfer)]
public readonly record struct TransferListRequest(TransferListScope Scope, int Limit);

/// <summary>
/// Read the transfer list. Reading it is open to
/// anyone who can look at inventory at all.
/// </summary>
[EditionFeature(Feature.StockTransfer)]
public sealed class ViewTransfersOperation : GuardedOperation<TransferListRequest, IReadOnlyList<StockTransfer>>
{
    private readonly ITransferStore transfers;

    public ViewTransfersOperation(
        ITransferStore transfers,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(transfers);

        this.transfers = transfers;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockTransfer;

    protected override Task<IReadOnlyList<StockTransfer>> ExecuteAsync(
        UserActor actor,
        TransferListRequest request,
        CancellationToken cancellationToken)
    {
        // The limit is clamped to 1..200, so 0 becomes 1 and 500 becomes 200. The store's list
        // call is synchronous and is wrapped in a completed task.
        return Task.FromResult(transfers.List(request.Scope, Math.Clamp(request.Limit, 1, 200)));
    }
}
