using System;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One (product, location) position with its scaled quantity and value.
/// </summary>
public readonly record struct StockListPosition(
    Guid ProductUid,
    Guid LocationUid,
    long QuantityScaled,
    long ValueScaled);
