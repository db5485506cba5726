using System;
using System.Collections.Generic;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A supplier the add-bill form's dropdown can pick: which supplier and how she's shown.
/// </summary>
/// <param name="Uid">Which supplier.</param>
/// <param name="Name">Her name as shown in the dropdown.</param>
[EditionFeature(Feature.Procurement)]
public readonly record struct PurchaseBillSupplier(Guid Uid, string Name);

/// <summary>
/// The bills page's own read seam over the store, for the bill form's picks.
/// </summary>
[EditionFeature(Feature.Procurement)]
public interface IPurchaseBillsPageSources
{
    /// <summary>The suppliers the bill form can pick.</summary>
    IReadOnlyList<PurchaseBillSupplier> Suppliers();

    /// <summary>The label of the named supplier's earlier bill with that number; empty when
    /// there is none.</summary>
    string EarlierBillWith(Guid supplierUid, string supplierBillNumber);

    /// <summary>The unit's own names; null when the source has none to tell.</summary>
    PackUnitNames? UnitNames(string unitCode) => null;

    /// <summary>Refresh the source's read of the configured unit names; a source with no own
    /// snapshot has nothing to refresh.</summary>
    void RefreshUnitNames() {}
}

/// <summary>
/// The bills page's own services: the operations it runs, its read seam, and the localiser,
/// formatter, actor, permission, clock and key sources it needs.
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed record PurchaseBillsServices(
    PurchaseBillOperations Billing,
    ViewGoodsReceiptsOperation Receipts,
    ViewGoodsReceiptOperation Receipt,
    VoidPurchaseBillOperation Void,
    IPurchaseBillsPageSources Sources,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    IActorSource Actors,
    IPermissionSet Permissions,
    Func<DateTimeOffset> Now,
    Func<DateOnly> Today,
    Func<Guid> NewClientKey,
    Currency Currency,
    Func<DayOfWeek>? FirstDayOfWeek = null);
