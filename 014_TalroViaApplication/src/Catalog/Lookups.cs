using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Catalog;

/// <summary>A product's supplier relationship.</summary>
/// <param name="LastSuppliedOn">Nullable <see cref="DateOnly"/> — "no record" is not "2025-01-01".</param>
/// <param name="AgreedCost">Nullable <see cref="Money"/>.</param>
public sealed record ProductSupplierDetail(Guid SupplierUid, string Name, DateOnly? LastSuppliedOn,
                                           Money? AgreedCost);

/// <summary>Pharmacy metadata free-text fields.</summary>
public sealed record ProductMedicineDetails(string GenericName, string? SaltComposition, string? Strength,
                                            string DosageForm, string StorageConditions);

/// <summary>
/// Every field is positional, so adding or reordering one changes the constructor and
/// deconstruction for all callers. Pack UID, prices and cost are nullable and may each be absent.
/// Stock is a decimal count in whole packs of this size, separate from the integer Factor.
/// </summary>
public sealed record ProductPackDetail(Guid? PackUid, string Name, string Abbreviation, long Factor,
                                       string NextLowerName, long NextLowerCount, Money? Price, Money? Mrp,
                                       bool IsSold, bool IsBought, bool IsDefaultSell, decimal StockWhole,
                                       Money? Cost);

/// <param name="ExpiresOn">Nullable <see cref="DateOnly"/> — "no record" is not "2025-01-01".</param>
public sealed record ProductLotDetail(Guid LotUid, string? LotNumber, DateOnly? ExpiresOn, decimal Quantity,
                                      ExpiryStatus Status, int? DaysLeft, Money? Mrp, Money? Cost);
