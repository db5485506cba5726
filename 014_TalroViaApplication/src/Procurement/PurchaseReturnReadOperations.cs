namespace TalroVia.Application.Procurement;

using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

/// <summary>
/// The purchase-return read surface built together — the list the page opens on, the returnable bills the
/// clerk ticks, one return's detail, one returnable bill's lines and what is still left to return. Each
/// read runs gated and read-only with explicit branch scoping.
/// </summary>
[EditionFeature(Feature.PurchaseReturns)]
public sealed class PurchaseReturnReadOperations
{
    /// <summary>Creates the read surface over the gated read operations.</summary>
    /// <param name="reads">The purchase-return read port — the list, the detail, and the returnable bills.</param>
    /// <param name="returnable">The returnable-bill store one bill and what it left to return read through.</param>
    /// <param name="audit">The audit writer the gated reads are built over.</param>
    /// <param name="branchUid">The current branch the reads are scoped to.</param>
    /// <param name="registerUid">The current register, or none.</param>
    public PurchaseReturnReadOperations(
        IPurchaseReturnReads reads,
        IPurchaseReturnStore returnable,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
    {
        // The three ports are checked here although each operation checks its own, so a missing
        // one fails before any operation is built.
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(returnable);
        ArgumentNullException.ThrowIfNull(audit);
        // Every operation gets the same branch and register, so all four reads stay scoped to one
        // branch.
        List = new ViewPurchaseReturnsOperation(reads, audit, branchUid, registerUid);
        Detail = new ViewPurchaseReturnOperation(reads, audit, branchUid, registerUid);
        Bills = new ViewReturnableBillsOperation(reads, audit, branchUid, registerUid);
        // Only this operation takes the store; the other three share the read port.
        Bill = new ViewReturnableBillOperation(returnable, audit, branchUid, registerUid);
    }

    /// <summary>Lists recent purchase returns by query.</summary>
    public ViewPurchaseReturnsOperation List { get; }

    /// <summary>Reads one purchase return by its identity.</summary>
    public ViewPurchaseReturnOperation Detail { get; }

    /// <summary>Lists a supplier's recent bills the clerk may tick as the bill a return references.</summary>
    public ViewReturnableBillsOperation Bills { get; }

    /// <summary>Reads one returnable bill with its lines and what each can still go back.</summary>
    public ViewReturnableBillOperation Bill { get; }
}
