namespace TalroVia.Application.Procurement;

using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;

/// <summary>
/// The supplier directory, gathered — the same one shape every other capability gathers to, so a
/// screen that holds one can be given another by the branch that composes it.
/// </summary>
public sealed class SupplierAdministration
{
    /// <summary>
    /// When branchRole is left null, Save and Archive receive null, and Directory and Duplicates
    /// never receive it.
    /// </summary>
    public SupplierAdministration(
        ISupplierStore suppliers,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
    {
        // Identifiers and the optional role source pass unchecked; only the store, generator and
        // audit writer must be non-null.
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);
        // Only Save takes the id generator.
        Save = new SaveSupplierOperation(suppliers, ids, audit, branchUid, registerUid, branchRole);
        Archive = new ArchiveSupplierOperation(suppliers, audit, branchUid, registerUid, branchRole);
        Directory = new ViewSuppliersOperation(suppliers, audit, branchUid, registerUid);
        Duplicates = new FindSupplierDuplicatesOperation(suppliers, audit, branchUid, registerUid);
    }

    public SaveSupplierOperation Save { get; }

    public ArchiveSupplierOperation Archive { get; }

    public ViewSuppliersOperation Directory { get; }

    public FindSupplierDuplicatesOperation Duplicates { get; }
}
