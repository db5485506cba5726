namespace TalroVia.Application.Procurement;

/// <summary>A supplier a caller may fetch products under — naming only, no data.</summary>
/// <param name="SupplierUid">The supplier, by its stable uid.</param>
public readonly record struct SupplierReference(Guid SupplierUid);
