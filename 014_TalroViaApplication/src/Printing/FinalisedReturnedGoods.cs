using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Printing;

/// <summary>A payout handed over on a finalised sale: the method and the amount.</summary>
public readonly record struct FinalisedPayout(string MethodName, Money Amount);

/// <summary>
/// A finished RETURN their return handed over: back to stock, credited, and
/// optionally paid out or merged into the COMPLETED SALE's settlement.
/// </summary>
public sealed record FinalisedReturnedGoods(
    string AgainstNumber,
    IReadOnlyList<FinalisedReceiptLine> Lines,
    Money Value,
    Money SettledToKhata,
    IReadOnlyList<FinalisedReceiptPayment> Settlement);
