using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// One merged row of the in-memory library projection, owned by its source layer.
/// </summary>
[EditionFeature(Feature.Catalogue)]
public sealed record LibraryItem(
    Guid Uid,
    Guid SourceUid,
    string Key,
    Guid? ParentUid,
    bool IsFamily,
    LibraryItemState State,
    bool Discontinued,
    Guid? ProductUid,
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
    string? Picture,
    string? PackNames,
    decimal? PriceHint,
    decimal? MrpHint,
    decimal? PreviousPriceHint,
    decimal? PreviousMrpHint,
    bool BatchTracked,
    bool ExpiryTracked,
    bool SerialTracked,
    string? CatalogueVersion,
    string? PriceHintVersion,
    string? AddedInVersion);
