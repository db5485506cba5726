using System;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Catalog;

/// <summary>A product's on-hand position — the quantity and its carried value.</summary>
public readonly record struct StockOnHand(Quantity Quantity, Money Value);

/// <summary>
/// The quantity on hand at the location a product position sits in.
/// </summary>
public readonly record struct ParentStockPosition(Guid LocationUid, Quantity OnHand);
