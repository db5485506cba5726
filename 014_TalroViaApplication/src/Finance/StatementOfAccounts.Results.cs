using TalroVia.Application.Reporting;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>
/// The trial balance: every account's balance as at one date, with the debit-side and
/// credit-side totals. A book is in balance when both sides sum to the same money.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Accountant)]
public sealed record TrialBalance(
    DateOnly AsAt,
    IReadOnlyList<StatementLine> Lines,
    Money TotalDebits,
    Money TotalCredits,
    IReadOnlyList<int> UnclassifiedCodes)
{
    /// <summary>True when both sides sum to the same money.</summary>
    public bool Balances => TotalDebits == TotalCredits;

    /// <summary>
    /// Positive when debits exceed credits and negative when credits exceed them, and zero exactly
    /// when Balances is true. For example, 1,200 debits against 1,150 credits gives 50.
    /// </summary>
    public Money Difference => TotalDebits - TotalCredits;

    /// <summary>False when <see cref="UnclassifiedCodes"/> is non-empty.</summary>
    public bool FullyClassified => UnclassifiedCodes.Count == 0;
}

/// <summary>
/// The balance sheet at a moment: what the shop owns, what it owes, and the owner's
/// share between them — assets equal liabilities plus equity.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Accountant)]
public sealed record BalanceSheet(
    DateOnly AsAt,
    IReadOnlyList<StatementLine> Assets,
    IReadOnlyList<StatementLine> Liabilities,
    IReadOnlyList<StatementLine> Equity,
    Money TotalAssets,
    Money TotalLiabilities,
    Money TotalEquity)
{
    /// <summary>True when assets match liabilities plus equity.</summary>
    public bool Balances => TotalAssets == TotalLiabilities + TotalEquity;

    /// <summary>
    /// Signed like the trial balance. Assets of 900 against liabilities of 400 and equity of 450
    /// leave 50 unaccounted for.
    /// </summary>
    public Money Difference => TotalAssets - (TotalLiabilities + TotalEquity);
}

/// <summary>
/// The cash-flow statement for a range: cash at the start of the period, its grouped
/// movements, and cash at its end.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Accountant)]
public sealed record CashFlow(
    ReportRange Range,
    IReadOnlyList<StatementLine> Operating,
    IReadOnlyList<StatementLine> Investing,
    IReadOnlyList<StatementLine> Financing,
    Money OpeningCash,
    Money NetMovement,
    Money ClosingCash)
{
    /// <summary>True when the opening balance, moved by the net movement, is the closing one.</summary>
    public bool Reconciles => OpeningCash + NetMovement == ClosingCash;

    /// <summary>
    /// Starts true and is only changed through an object initializer or a with-expression, so a
    /// statement built without setting it reports that it ties. It is stored on its own and never
    /// computed from the figures in this record.
    /// </summary>
    public bool TiesToAccounts { get; init; } = true;
}
