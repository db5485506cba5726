using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Auditing;
using TalroVia.Application.Security;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The batch surfaces gathered as one service, so the root has one thing to
/// register rather than four — <c>StockOperations</c> and
/// <c>PurchaseOperations</c> set the pattern.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed class BatchAdministration
{
    /// <summary>
    /// All four operations share the same audit writer, branch and register; the branch role
    /// reaches only create and edit.
    /// </summary>
    public BatchAdministration(
        IBatchWriter batches,
        IBatchPositionQuery positions,
        IStockedProductQuery products,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
    {
        Create = new CreateBatchOperation(
            batches, products, ids, audit, branchUid, registerUid, branchRole);
        Edit = new EditBatchOperation(batches, audit, branchUid, registerUid, branchRole);
        // The same batch writer is passed to the list operation, which takes a batch store.
        List = new ViewBatchesOperation(batches, audit, branchUid, registerUid);
        // Only the stock view uses the position query, and only create and stock use the product
        // query.
        Stock = new ViewBatchStockOperation(positions, products, audit, branchUid, registerUid);
    }

    public CreateBatchOperation Create { get; }
    public EditBatchOperation Edit { get; }
    public ViewBatchesOperation List { get; }
    public ViewBatchStockOperation Stock { get; }
}
