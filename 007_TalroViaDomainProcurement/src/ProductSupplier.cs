namespace TalroVia.Domain.Procurement;

/// <summary>
/// A supplier a product is bought from, with the supplier's code and whether it is the preferred one.
/// </summary>
public sealed record ProductSupplier(
    Guid Uid,
    Guid ProductUid,
    Guid SupplierUid,
    string SupplierCode,
    bool IsPreferred,
    bool IsArchived);
