/*
 * Holds the data for returns made without a receipt. A line carries product, quantity, price and
 * reason. A return groups lines with a customer, an optional approver and a refund mode, which is
 * store credit unless given. An exchange adds a replacement total to a return.
 */
using TalroVia.Application.Customers;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

public readonly record struct NoReceiptLine(
    Guid ProductUid,
    Quantity Quantity,
    Money UnitPrice,
    string Reason)
{
    public Guid? BatchUid { get; init; }

    public Guid PackLevelUid { get; init; }
}

public readonly record struct NoInvoiceReturn(
    IReadOnlyList<NoReceiptLine> Lines,
    Guid CustomerUid,
    Guid? ApprovedBy,
    RefundMode Refund = RefundMode.StoreCredit)
{
    public Guid IdempotencyKey { get; init; }

    public StoreCreditExpiry? StoreCreditExpiry { get; init; }
}

public readonly record struct NoReceiptExchange(
    NoInvoiceReturn Return,
    Money ReplacementTotal);
