/*
 * Bundles a prepared no-receipt return: the document, settlement and restock lists, money totals,
 * write context and credit operation.
 */
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Facts defaults to null when omitted.
/// </summary>
internal sealed record NoReceiptPrepared(
    ReturnOutcome? Refusal,
    ReturnDocument Document,
    IReadOnlyList<ReturnSettlement> Settlement,
    IReadOnlyList<ReturnRestock> Restock,
    ReturnWriteContext Context,
    Money DrawerAfter,
    Money Total,
    Money Applied,
    OpenOperation CreditOperation,
    NoReceiptApprovalFacts? Facts = null);
