using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Features.Variants;

/// <summary>Result of the main stock adjust-out flow.</summary>
[EditionFeature(Feature.AdvancedInventory)]
public readonly record struct AdjustMainStockOutResult(
    AdjustMainStockOutVerdict Verdict,
    IReadOnlyList<string> Documents,
    AdjustmentVerdict? Refusal = null);
