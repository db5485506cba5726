using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The financial report family's read side (sql/091). Read-only: the tables the ledger owns
/// are never touched from here, and the one receivables read is the sole source of a bill's
/// balance.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public interface IFinancialReportSuiteStore
{
    /// <summary>Expense totals by category, over the caller's branch scope.</summary>
    (IReadOnlyList<ExpenseCategoryTotal> Totals, Money Total, int Account, bool Truncated)
        ReadExpenseSummary(ReportFilter filter, int limit);

    (IReadOnlyList<ExpenseDetailRow> Rows, Money Total, int Account, bool Truncated)
        ReadExpenseDetail(ReportFilter filter, int limit);

    (IReadOnlyList<CashDayRow> Days, Money Opening, Money Closing, int Account, bool Truncated)
        ReadCashReport(ReportFilter filter, int limit);

    (IReadOnlyList<ChequeRow> Cheques, Money Total, int Account, bool Truncated)
        ReadChequeRegister(ReportFilter filter, int limit);

    /// <summary>
    /// Every live document carrying a balance, and the canonical position behind each credit-enabled
    /// customer. The ageing itself is projected by the caller through the one Domain policy.
    /// </summary>
    (IReadOnlyList<ReceivableDocument> Receivables, IReadOnlyList<CustomerCreditPosition> Credit, bool Truncated)
        ReadOpenReceivables(ReportFilter filter, int limit);

    /// <summary>The expense facts the actor's view allows.</summary>
    ExpenseFacts ReadExpenseFacts(ReportFilter filter);

    /// <summary>The total and line count of this shop's own moves.</summary>
    (Money Total, int Lines) ReadOwnMoves(ReportFilter filter);

    /// <summary>Each money movement's source document number.</summary>
    IReadOnlyDictionary<Guid, string> ReadDocumentNumbers(IReadOnlyCollection<Guid> documents);

    /// <summary>What is still owed to suppliers.</summary>
    Money ReadPayablesOutstanding();
}
#pragma warning restore CA1040
