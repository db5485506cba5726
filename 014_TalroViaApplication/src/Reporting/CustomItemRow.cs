using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Reporting;

/// <summary>
/// <para>
/// What one custom-item sale line is, as the <i>Custom items</i> report
/// shows it: the sale, its business day, the cashier, the line's own
/// description, its quantity and unit price, and its gross, discounts,
/// tax and net amounts.
/// </para>
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct CustomItemRow(
    Guid SaleUid,
    string SaleNumber,
    DateOnly BusinessDay,
    DateTimeOffset OccurredAtUtc,
    Guid CashierUid,
    string CashierName,
    string Description,
    Quantity Quantity,
    Money UnitPrice,
    Money Gross,
    Money Discounts,
    Money Tax,
    Money Net);
