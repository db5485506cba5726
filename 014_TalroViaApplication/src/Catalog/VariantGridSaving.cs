using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Catalog;

/// <summary>
/// One variant's worth of grid edits: every field a null leaves untouched, so a cell the cashier did
/// not touch never overwrites an existing value with blank.
/// </summary>
[EditionFeature(Feature.CoreSelling)]
public readonly record struct VariantGridEdit(
    Guid ProductUid,
    Money? Price = null,
    Money? Cost = null,
    string? Sku = null,
    ReplenishmentLevels? Levels = null,
    Money? MinPrice = null);

/// <summary>
/// The variant grid's whole-sheet save: the parent product and the edits to its variants.
/// </summary>
[EditionFeature(Feature.CoreSelling)]
public readonly record struct SaveVariantGridRequest(
    Guid ParentUid,
    IReadOnlyList<VariantGridEdit> Edits,
    Guid LocationUid = default);
