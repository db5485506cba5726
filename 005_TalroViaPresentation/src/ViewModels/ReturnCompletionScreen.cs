using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The facts behind the return outcome moment. All
/// presentation-shaped: the caller resolves item names, amount text and per-line
/// tax, so this value and the screen that renders it run entirely on the UI
/// thread with no persistence handles.</summary>
/// <param name="SaleNumber">The original sale being returned - printed on the
/// return receipt.</param>
/// <param name="ReplacementSaleNumber">The exchange sale; null for a pure
/// return, whose receipt shows its own return number instead.</param>
/// <param name="Lines">The returned items.</param>
/// <param name="Tax">The original sale's receipt-wide tax total, shown for
/// reference - a return's line values carry no per-line tax split.</param>
/// <param name="Total">The new sale's grand total; zero for a pure return.</param>
/// <param name="SettledToKhata">The new sale's credit portion, folded into the
/// customer's balance; zero for a pure return.</param>
/// <param name="Settlement">The new sale's payments, equal to the cash moved
/// plus <paramref name="Credit"/>.</param>
/// <param name="Credit">The store credit minted for a POS-only return with no
/// khata customer; null when the refund was cash, or customer credit.</param>
public sealed record ReturnCompletionFacts(
    string SaleNumber,
    string? ReplacementSaleNumber,
    IReadOnlyList<ReturnCompletionLine> Lines,
    Money Tax,
    Money Total,
    Money SettledToKhata,
    IReadOnlyList<ReturnCompletionSettlement> Settlement,
    StoreCreditGiven? Credit = null)
{
    /// <summary>Whether the return was taken without the original receipt.</summary>
    public bool WithoutReceipt { get; init; }
}

/// <summary>Store credit just minted for a POS-only return, printed on the return
/// receipt. The amount travels as the typed <see cref="Money"/> plus its Urdu words
/// so the thermal receipt renders the Urdu line, which the plain amount text alone
/// cannot carry (mirrors <see cref="CompletionKhata"/>).</summary>
public sealed record StoreCreditGiven(string CustomerName, Money Amount, DateOnly? LastDay);
