using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>The catalogue facts of a product an item was moved to: identity, clinical text, classification, tags, prices and the batch, expiry and serial tracking flags.</summary>
[EditionFeature(Feature.WarehouseSync)]
public sealed record MovedProductFacts(
    Guid ProductUid,
    string? Name,
    string? Category,
    string? Brand,
    string? GenericName,
    string? SaltComposition,
    string? Strength,
    string? DosageForm,
    string? StorageConditions,
    string? UnitCode,
    string? Sku,
    string? Barcode,
    string? Tags,
    decimal? Price,
    decimal? Mrp,
    bool BatchTracked,
    bool ExpiryTracked,
    bool SerialTracked);
