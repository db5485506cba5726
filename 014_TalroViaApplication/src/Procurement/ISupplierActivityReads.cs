namespace TalroVia.Application.Procurement;

/// <summary>
/// What has happened with each supplier, read for one screen, so <see cref="ISupplierStore"/> need not
/// carry it. Every row names its supplier by uid.
/// </summary>
public interface ISupplierActivityReads
{
    /// <summary>The activity of each given supplier, keyed by the supplier's uid.</summary>
    IReadOnlyDictionary<Guid, SupplierActivity> ForSuppliers(IReadOnlyList<Guid> supplierUids);
}
