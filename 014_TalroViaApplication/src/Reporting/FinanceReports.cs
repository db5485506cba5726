using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>Expense spending by category over a window.</summary>
[EditionFeature(Feature.FinancialReports)]
public sealed record ExpenseSummaryReport(
    FinancialReportVerdict Verdict,
    PermissionKey Required,
    ReportRange Range,
    IReadOnlyList<ExpenseCategoryTotal> Categories,
    Money Total,
    int Count,
    bool Truncated)
{
    /// <summary>
    /// Never null, even when Categories was built as null, so the members below can enumerate it
    /// directly.
    /// </summary>
    public IReadOnlyList<ExpenseCategoryTotal> Rows
        => Categories ?? Array.Empty<ExpenseCategoryTotal>();

    /// <summary>Reported, and nothing was spent in the range.</summary>
    public bool NothingSpent => Verdict == FinancialReportVerdict.Reported && Count == 0;

    /// <summary>
    /// A refusal carries no rows, zero count and a default total, and is never truncated.
    /// </summary>
    public static ExpenseSummaryReport Refused(PermissionKey required, ReportRange range)
        => new(FinancialReportVerdict.StatementRefused, required, range,
            Array.Empty<ExpenseCategoryTotal>(), default, 0, false);

    /// <summary>The current range's own tally.</summary>
    public ExpenseFacts Facts { get; init; }

    /// <summary>The categories of the range before this one; <c>null</c> when not known.</summary>
    public IReadOnlyList<ExpenseCategoryTotal> PriorCategories { get; init; }

    /// <summary>The prior range's total, <c>null</c> when not known.</summary>
    public Money? PriorTotal { get; init; }

    /// <summary>The profit and loss for the same range.</summary>
    public ProfitAndLoss Profit { get; init; }

    /// <summary>
    /// What fell below the cap: the current total less the categories drawn, <c>null</c>
    /// unless truncated.
    /// </summary>
    public Money? AllOther => Truncated
        ? Total - Rows.Aggregate(Money.Zero(Total.Currency), (sum, r) => sum + r.Amount)
        : null;

    /// <summary>Distinct categories and entries left off the list, <c>0</c> unless truncated.</summary>
    public int AllOtherTypes => Truncated ? Math.Max(0, Facts.Types - Rows.Count) : 0;

    /// <summary>
    /// Entries not covered by the drawn rows. For example, Count 40 with rows summing to 32 gives
    /// 8. The clamp keeps the result at zero or above if the row counts ever exceed Count.
    /// </summary>
    public int AllOtherCount => Truncated
        ? Math.Max(0, Count - Rows.Sum(r => r.Count))
        : 0;

    /// <summary>Categories the prior range used that have no entry here.</summary>
    public IReadOnlyList<ExpenseCategoryTotal> NotEnteredYet
    {
        get
        {
            // A truncated list holds only the categories above the cap, so a missing name may
            // still have entries below it. The list is then left empty rather than guessed.
            if (Truncated || PriorCategories is not { } prior) return Array.Empty<ExpenseCategoryTotal>();

            // Names match ordinally, so a case or accent difference counts as a different
            // category.
            var entered = new HashSet<string>(Rows.Select(r => r.CategoryName), StringComparer.Ordinal);
            // Keeps the prior range's order.
            return [.. prior.Where(r => !entered.Contains(r.CategoryName))];
        }
    }
}

/// <summary>One expense entry with its author and approver.</summary>
[EditionFeature(Feature.FinancialReports)]
public readonly record struct ExpenseDetailRow(
    Guid Uid,
    string DocumentNumber,
    DateOnly BusinessDay,
    string CategoryName,
    string AccountName,
    string? Payee,
    string? Reference,
    Guid UserUid,
    Guid? ApproverUid,
    Money Amount);
