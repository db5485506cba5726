/*
 * Data for the suppliers page: activity for a batch of supplier uids, receipts and products for
 * one supplier, and shop facts for a given date.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;

namespace TalroVia.Presentation.Suppliers;

public interface ISuppliersPageSources
{
    /// <summary>
    /// Synchronous and takes no actor, unlike the three async reads; it answers with a dictionary
    /// keyed by supplier uid.
    /// </summary>
    IReadOnlyDictionary<Guid, SupplierActivity> Activity(IReadOnlyList<Guid> supplierUids);

    Task<GoodsReceiptListPage> ReceiptsAsync(
        UserActor who,
        Guid supplierUid,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<SupplierProduct>> ProductsAsync(
        UserActor who,
        Guid supplierUid,
        CancellationToken cancellationToken);

    Task<SupplierShopFacts> ShopFactsAsync(
        UserActor who,
        DateOnly today,
        CancellationToken cancellationToken);
}
