/*
 * Declares the data sources for the supplier pages. Every method of the two interfaces except
 * Activity takes the acting user, and each asynchronous one also takes a cancellation token.
 * Activity answers synchronously for a batch of supplier ids and returns a dictionary keyed by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.Suppliers;

public interface ISupplierMoneySlice
{
    bool CanSee(UserActor who);

    Task<SupplierMoneyOverview> ReadOverviewAsync(UserActor who, int supplierCount, CancellationToken cancellationToken);

    Task<SupplierMoneyPage> ReadPageAsync(UserActor who, Guid supplierUid, string supplierName, CancellationToken cancellationToken);

    Task<SupplierTable> ReadAccountAsync(UserActor who, Guid supplierUid, CancellationToken cancellationToken);

    Task<SupplierOpeningResult> PostOpeningBalanceAsync(UserActor who, Guid supplierUid, Money amount, bool shopOwes, DateTimeOffset asOfUtc, CancellationToken cancellationToken);
}

public interface ISuppliersPageSources
{
    IReadOnlyDictionary<Guid, SupplierActivity> Activity(IReadOnlyList<Guid> supplierUids);

    Task<GoodsReceiptListPage> ReceiptsAsync(UserActor who, Guid supplierUid, CancellationToken cancellationToken);

    Task<IReadOnlyList<SupplierProduct>> ProductsAsync(UserActor who, Guid supplierUid, CancellationToken cancellationToken);

    Task<SupplierShopFacts> ShopFactsAsync(UserActor who, DateOnly today, CancellationToken cancellationToken);
}

/// <summary>
/// Plain is zero, so an unset cell tone reads as Plain.
/// </summary>
public enum SupplierCellTone
{
    Plain = 0,
    Strong = 1,
    Link = 2,
    Owed = 3,
    Late = 4,
    Muted = 5,
    Soon = 6,
}

/// <summary>
/// The results are numbered from 1, so a default zero value matches none of them. AlreadySet,
/// NotPermitted and Locked are kept apart from Failed.
/// </summary>
public enum SupplierOpeningResult
{
    Applied = 1,
    AlreadySet = 2,
    NotPermitted = 3,
    Locked = 4,
    Failed = 5,
}
