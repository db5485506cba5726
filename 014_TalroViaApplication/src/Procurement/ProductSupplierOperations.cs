using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The behaviour anchor for the product's Supplier tab: the agreed-cost
/// maintenance.
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed class ProductSupplierOperations
{
    /// <summary>
    /// Wires the tab's three actions from one set of stores and one branch, register and role
    /// context, so view, history and apply always act under the same identity and audit writer.
    /// </summary>
    public ProductSupplierOperations(
        IProductStore products,
        IUnitStore units,
        IPackLevelStore packs,
        ISupplierStore suppliers,
        IProductSupplierStore store,
        IProductSupplierReads reads,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
    {
        // Only the store is checked here because it is also exposed directly; the other
        // dependencies are handed to the operations, which own their own checks.
        ArgumentNullException.ThrowIfNull(store);
        Store = store;
        View = new ViewProductSuppliersOperation(reads, audit, branchUid, registerUid, branchRole);
        History = new ViewAgreedCostHistoryOperation(reads, audit, branchUid, registerUid, branchRole);
        // Apply alone gets the write-side stores and the id generator; view and history work only
        // from the read model.
        Apply = new ApplyProductSupplierChangesOperation(
            products, units, packs, suppliers, store, ids, audit, branchUid, registerUid, branchRole);
    }

    /// <summary>The binding's seam for the tab's catalog selects.</summary>
    public IProductSupplierStore Store { get; }

    /// <summary>The tab's read for one product.</summary>
    public ViewProductSuppliersOperation View { get; }

    /// <summary>One agreed cost's change log.</summary>
    public ViewAgreedCostHistoryOperation History { get; }

    /// <summary>Upsert the agreed costs; replace the preferred designation.</summary>
    public ApplyProductSupplierChangesOperation Apply { get; }
}
