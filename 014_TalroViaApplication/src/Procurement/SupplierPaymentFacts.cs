using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

// What the use cases need to know about a bill before they void or return
// it. Narrow reads, not entities — the Application layer does not load
// aggregates to make a decision it only needs two fields for.
public readonly record struct BillVoidFacts(
    Guid BillUid,
    Guid SupplierUid,
    Guid LocationUid,
    string DocumentNumber,
    Money Total,
    bool IsVoided,
    string BlockingPaymentNumber,
    Money PaidAtTheDoor,
    // True once a return has been posted against this bill. A second return
    // would be able to validate stock that no longer exists.
    bool HasReturns,
    // How the purchase has seen stock. Import and Receipt both need an
    // invoice-number comparison before Void may be composed; see GapChecks.
    BillStockSource StockMovedBy = BillStockSource.Bill,
    string TradeInSaleNumber = "");

// One row of a statement, newest movement first. Already signed: Amount
// is what this row does to the balance.
//
// IsCredit is What Was Printed, kept on the row.
// Amount is never negated to express it — the signed
// amount and the printed direction are separate truths.
public readonly record struct SupplierPaymentSummary(
    Guid PaymentUid,
    string DocumentNumber,
    Money Amount,
    string MethodName,
    DateTimeOffset OccurredAtUtc,
    bool IsReversal,
    bool IsVoided,
    bool IsCredit = false);
