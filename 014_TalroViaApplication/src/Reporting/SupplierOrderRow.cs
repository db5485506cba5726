using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Reporting;

/// <summary>One ordering row of the supplier ordering report.</summary>
/// <param name="OrderUid">The order's opaque identifier.</param>
/// <param name="DocumentNumber">The order's document number.</param>
/// <param name="OrderDate">The local date it was placed.</param>
/// <param name="SupplierUid">The supplier's opaque identifier.</param>
/// <param name="SupplierName">The supplier's display name.</param>
/// <param name="Status">The order's lifecycle state.</param>
/// <param name="ExpectedDate">The expected arrival date, when one was given.</param>
/// <param name="DaysLate">Days past the expected arrival.</param>
/// <param name="Ordered">The order's total.</param>
/// <param name="Arrived">The value of its received lines.</param>
/// <param name="FirstProductName">The first line's product name.</param>
/// <param name="FirstQuantity">The first line's quantity and unit.</param>
/// <param name="OtherLines">The number of lines beyond the first.</param>
/// <param name="Deliveries">One plain line per goods receipt against it; empty when none.</param>
[EditionFeature(Feature.SupplierOrdering)]
public readonly record struct SupplierOrderRow(
    Guid OrderUid,
    string DocumentNumber,
    DateOnly OrderDate,
    Guid SupplierUid,
    string SupplierName,
    PurchaseOrderStatus Status,
    DateOnly? ExpectedDate,
    int DaysLate,
    Money Ordered,
    Money Arrived,
    string FirstProductName,
    Quantity FirstQuantity,
    int OtherLines,
    IReadOnlyList<string> Deliveries);
