using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Every timekeeper's position with the company as of a day, with the total to pay
/// and the summed balances.
/// </summary>
[EditionFeature(Feature.StaffPayInstalmentTracking)]
public sealed record PayList(
    DateOnly AsOf,
    IReadOnlyList<PayListRow> Rows,
    Money TotalToPay,
    PayBalances Totals);
