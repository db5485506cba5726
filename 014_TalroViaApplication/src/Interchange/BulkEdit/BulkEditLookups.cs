/*
 * Bundles the choice lists and owner maps that travel with a bulk edit set, so edited cell values
 * can be checked against known options and codes.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// SkuOwners and BarcodeOwners map a code string to a Guid, and TaxRatesByGroup maps a group Guid
/// to its rates. TaxRatesOf and BarcodeOwners default to null, so any consumer must handle their
/// absence.
/// </summary>
[EditionFeature(Feature.BulkProductEditing)]
public sealed record BulkEditLookups(
    IReadOnlyList<BulkEditChoice> Categories,
    IReadOnlyList<BulkEditChoice> Brands,
    IReadOnlyList<BulkEditChoice> Units,
    IReadOnlyList<BulkEditChoice> TaxGroups,
    IReadOnlyList<BulkEditChoice> Suppliers,
    IReadOnlyList<BulkEditChoice> CustomerGroups,
    IReadOnlyList<MovementReason> AdjustmentReasons,
    IReadOnlyList<string> DosageForms,
    IReadOnlyList<string> StorageConditions,
    IReadOnlyDictionary<string, Guid> SkuOwners,
    IReadOnlyDictionary<Guid, IReadOnlyList<TaxRate>> TaxRatesByGroup,
    Func<Guid?, Guid?, IReadOnlyList<TaxRate>>? TaxRatesOf = null,
    IReadOnlyDictionary<string, Guid>? BarcodeOwners = null)
{
}
