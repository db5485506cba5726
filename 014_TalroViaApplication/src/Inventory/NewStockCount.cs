using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Inventory;

/// <summary>Scope and options are optional and default to the count's historical behaviour, so a
/// caller that does not ask for a scope gets the whole location — never a silently narrowed count.</summary>
[EditionFeature(Feature.StockCount)]
public sealed record NewStockCount(
    Guid LocationUid,
    string Name,
    IReadOnlyList<Guid> ProductUids,
    bool UncountedToZero = false,
    CountScope? Scope = null,
    bool IncludeZeroStock = false);

/// <summary><c>UncountedToZero</c> is nullable so the caller can tell "I accepted the count as shown"
/// apart from "use the count's own default": an operator who has not looked still gets the default,
/// and an operator who has decided gets exactly what they decided.</summary>
[EditionFeature(Feature.StockCount)]
public sealed record ApplyStockCount(
    Guid CountUid,
    bool? UncountedToZero = null,
    Guid? ApprovedBy = null);

/// <summary>One counter reading, as the exported sheet carries it: the product, the quantity counted,
/// who counted it, and how to record it. This is application vocabulary — it carries a Guid, where the
/// domain readings take the aggregate that holds them.</summary>
[EditionFeature(Feature.StockCount)]
public sealed record CountEntry(
    Guid CountUid,
    Guid ProductUid,
    Quantity? Counted,
    Guid CounterUid,
    bool Accumulate = false,
    Guid? BatchUid = null);
