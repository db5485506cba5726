using System;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Inventory;

/// <summary>The catalog values the stock list needs per product.</summary>
public sealed record StockListProductFacts(
    Guid ProductUid,
    string Name,
    string NameUrdu,
    string VariantKey,
    Guid? ParentUid,
    string? Sku,
    string? ProductCode,
    Unit BaseUnit,
    Guid? CategoryUid,
    bool BatchTracked,
    bool ExpiryTracked,
    SerialCaptureMode SerialCaptureMode,
    bool IsArchived,
    bool HasImage)
{
    /// <summary>The strongest tracking the product carries; serial wins outright.</summary>
    public TrackingKind Tracking =>
        SerialCaptureMode == SerialCaptureMode.Off ? BatchTracked ? TrackingKind.Batch : ExpiryTracked ? TrackingKind.Expiry : TrackingKind.None : TrackingKind.Serial;
}
