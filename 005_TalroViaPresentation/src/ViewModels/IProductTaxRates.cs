/*
 * Product tax lookups: whether tax is charged or can be managed, the rate for a nullable group, a
 * category's group, and the group for a percent. It also offers asynchronous creation of a group
 * for a percent and a switch to start charging.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Presentation.ViewModels;

public interface IProductTaxRates
{
    bool ChargesTax { get; }

    bool CanManageTax { get; }

    TaxRateInfo? RateOf(Guid? groupUid);

    Guid? CategoryGroup(Guid? categoryUid);

    Guid? FindGroup(decimal percent);

    Task<SalesTaxGroupResult> EnsureGroupAsync(
        decimal percent,
        CancellationToken cancellationToken);

    Task<bool> StartChargingAsync(CancellationToken cancellationToken);
}
