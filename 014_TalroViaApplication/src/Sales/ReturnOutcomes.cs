/*
 * Result values returned by return and exchange operations: a verdict with the amounts, the
 * quantity left on the line and the drawer balance, plus optional no-receipt and return-window
 * facts set through init properties.
 */
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Sales;
namespace TalroVia.Application.Sales;
public readonly record struct ReturnOutcome(ReturnVerdict Verdict, ReturnDocument? Document, Quantity RemainingOnLine, Money DrawerHolds, Money RefundCash = default) {
    public NoReceiptApprovalFacts? NoReceipt { get; init; }
    public bool Replayed { get; init; }
    /// <summary>
    /// The -1 is set only when a constructor runs; default(ReturnOutcome) leaves it at 0, and the
    /// same holds for ExchangeOutcome.
    /// </summary>
    public int LineIndex { get; init; } = -1;
    public Money TodaysPrice { get; init; }
    public ReturnWindowFacts? Window { get; init; }
}
public readonly record struct ExchangeOutcome(ReturnVerdict Verdict, ExchangeReturn Plan, Money ReturnValue, Money RefundDue, Money SettledToKhata, Quantity RemainingOnLine, Money DrawerHolds, Money RefundCash = default) {
    public NoReceiptApprovalFacts? NoReceipt { get; init; }
    public int LineIndex { get; init; } = -1;
    public Money TodaysPrice { get; init; }
    public ReturnWindowFacts? Window { get; init; }
}
