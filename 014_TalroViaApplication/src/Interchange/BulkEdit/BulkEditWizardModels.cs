/*
 * Declares the data shapes for saving and undoing a bulk edit of catalog products: the result of a
 * save, a request to undo one, the fixed undo window, and the facts held for each product row.
 * Every type carries the same edition feature attribute.
 */
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.BulkEdit;

[EditionFeature(Feature.AdvancedInventoryAndBulkEditing)]
public sealed record SaveBulkEditOutcome(
    bool Saved,
    Guid? BulkEditUid,
    int ChangeCount,
    int ProductCount,
    IReadOnlyList<string> AdjustmentNumbers,
    DateTimeOffset? UndoUntil,
    IReadOnlyList<BulkEditRefusal> Refusals);

[EditionFeature(Feature.AdvancedInventoryAndBulkEditing)]
public sealed record UndoBulkEditRequest(
    Guid BulkEditUid,
    Guid ClientKey,
    bool PutBackChangedSince,
    bool AcceptStockBelowZero);

/// <summary>
/// How long after saving a bulk edit it can still be undone.
/// </summary>
[EditionFeature(Feature.AdvancedInventoryAndBulkEditing)]
public static class BulkEditPolicy
{
    /// <summary>
    /// A get-only property with an initializer, so the 24-hour value is set once and cannot be
    /// reassigned.
    /// </summary>
    public static TimeSpan UndoWindow { get; } = TimeSpan.FromHours(24);
}

/// <summary>
/// The trailing parameters have defaults, so callers may omit them: no packs, a unit factor of 1
/// and no base unit code.
/// </summary>
[EditionFeature(Feature.AdvancedInventoryAndBulkEditing)]
public sealed record BulkEditRowFacts(
    string UnitCode,
    int UnitDecimals,
    ProductType Type,
    bool HasMoved,
    bool HasPacks,
    bool LotTracked,
    bool ExpiryTracked,
    bool DeviceTracked,
    bool IsIncomplete,
    Guid? PreferredSupplierLinkUid,
    IReadOnlyList<BulkEditPackFact>? Packs = null,
    long UnitFactorToBase = 1,
    bool MedicineDetailsNotShown = false,
    bool IsMedicine = false,
    string? BaseUnitCode = null);
