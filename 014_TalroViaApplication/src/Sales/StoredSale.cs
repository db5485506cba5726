using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Everything about a stored sale that a void or a return must rebuild from: the shop's number for
/// it, who it was sold to, and the customer group and invoice-discount percentages as they stood on
/// that day, beside every line.
///
/// <see cref="TotalScaled"/> is the amount actually paid, tax included and the invoice discount
/// already taken off.
/// </summary>
public sealed record StoredSale(
    Guid Uid,
    string BusinessNumber,
    Guid CustomerUid,
    string CustomerName,
    Guid CustomerGroupUid,
    string CustomerGroupName,
    long CustomerGroupScaledPercentage,
    long InvoiceDiscountScaled,
    long TotalScaled,
    Guid SessionUid,
    bool UsedStoreCredit,
    bool IsExchangeReplacement,
    IReadOnlyList<StoredSaleLine> Lines,
    Guid SalespersonUid = default,
    bool HasTradeIn = false);
