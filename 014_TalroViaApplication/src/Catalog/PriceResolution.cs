using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Catalog;

/// <summary>The outcome of asking for a product's selling price.</summary>
public readonly record struct PriceResolution(
    PriceResolutionVerdict Verdict,
    Money Price,
    bool IsTaxInclusive,
    PriceSource Source = default);
