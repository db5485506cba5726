using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One product this supplier provides, for the supplier screen. <paramref name="SupplierCode"/> and
/// <paramref name="Agreed"/> are blank unless given.
/// </summary>
public sealed record SupplierProduct(
    Guid ProductUid, string ProductName, Money? LastCost, Money? PreviousCost,
    DateTimeOffset? LastBoughtAtUtc, Quantity StockNow, string SupplierCode = "",
    AgreedCost? Agreed = null, bool IsPreferred = false, bool IsListed = false);
