using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// One medicine entry drafted from the <c>medicines</c> family sheet.
///
/// <para>Carries the pack names, the drug details, price hints, tracking flags and the
/// batch / expiry / serial rows of the entry.</para>
/// </summary>
[EditionFeature(Feature.Library)]
public sealed record LibraryDraft(
    string Key,
    string ParentKey,
    bool IsFamily,
    int Line,
    string Name,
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
    bool BatchTracked,
    bool ExpiryTracked,
    bool SerialTracked,
    IReadOnlyList<IReadOnlyList<string>> Rows);
