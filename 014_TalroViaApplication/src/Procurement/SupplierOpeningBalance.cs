using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>The opening balance for one supplier as of a given moment.
/// <c>ShopOwes</c> tells which side of the account the amount stands on.</summary>
public sealed record SupplierOpeningBalance(
    Guid SupplierUid, Money Amount, bool ShopOwes, DateTimeOffset AsOfUtc);
