using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>Which way the who-owes-whom balance in a returns row points — one word a test can hold to.</summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Purchasing)]
public enum ReturnBalanceKind
{
    /// <summary>
    /// Zero, so an unset value reads as a balance the user may not see rather than a direction.
    /// </summary>
    Hidden = 0,
    ShopOwesLess,
    SupplierWillOwe,
    SupplierOwesMore,
}
#pragma warning restore CA1040
