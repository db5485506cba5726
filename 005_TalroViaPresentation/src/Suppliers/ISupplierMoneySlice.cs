/*
 * Supplier money operations, each taking a UserActor. It offers a synchronous CanSee check,
 * asynchronous reads of an overview, a supplier page and a supplier account, and posting of an
 * opening balance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.Suppliers;

public interface ISupplierMoneySlice
{
    bool CanSee(UserActor who);

    Task<SupplierMoneyOverview> ReadOverviewAsync(
        UserActor who,
        int supplierCount,
        CancellationToken cancellationToken);

    Task<SupplierMoneyPage> ReadPageAsync(
        UserActor who,
        Guid supplierUid,
        string supplierName,
        CancellationToken cancellationToken);

    Task<SupplierTable> ReadAccountAsync(
        UserActor who,
        Guid supplierUid,
        CancellationToken cancellationToken);

    /// <summary>
    /// Amount is paired with the shopOwes flag to give the balance's direction, and asOfUtc dates
    /// it; AlreadySet is one of the possible results.
    /// </summary>
    Task<SupplierOpeningResult> PostOpeningBalanceAsync(
        UserActor who,
        Guid supplierUid,
        Money amount,
        bool shopOwes,
        DateTimeOffset asOfUtc,
        CancellationToken cancellationToken);
}
