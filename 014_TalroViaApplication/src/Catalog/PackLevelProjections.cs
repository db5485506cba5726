using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The input for attaching a pack to a product: its unit, how many it holds (of the product's unit,
/// or of another pack when <see cref="HoldsOfPackUid"/> is set), its prices, flags and ordinal.
/// </summary>
public readonly record struct AddPackLevelRequest(
    Guid ProductUid,
    string UnitCode,
    decimal HoldsCount,
    Guid? HoldsOfPackUid = null,
    Money? SellPrice = null,
    Money? Cost = null,
    bool IsSold = true,
    bool IsBought = true,
    bool IsDefaultSell = false,
    bool IsDefaultBuy = false,
    int? Ordinal = null);

/// <summary>
/// The input for a partial update of an existing pack. Every optional field defaults to
/// <c>null</c>, meaning "leave the current value unchanged". Because a <c>null</c>
/// <see cref="Cost"/> cannot also mean "clear the cost", <see cref="SetCost"/> marks whether
/// <see cref="Cost"/> is applied (<c>true</c>) or the existing cost is kept (<c>false</c>).
/// </summary>
public readonly record struct ChangePackLevelRequest(
    Guid PackUid,
    string? UnitCode = null,
    decimal? HoldsCount = null,
    Guid? HoldsOfPackUid = null,
    Money? SellPrice = null,
    bool SetCost = false,
    Money? Cost = null,
    bool? IsSold = null,
    bool? IsBought = null,
    bool? IsDefaultSell = null,
    bool? IsDefaultBuy = null,
    int? Ordinal = null);
