/*
 * Reads, totals, records and voids expenses. Read and Totals take the same ExpenseQuery, and
 * RecordAsync writes an expense together with its ledger postings, its actor and an optional
 * approver.
 */
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>Records, reads and voids expenses.</summary>
public interface IExpenseStore
{
    (IReadOnlyList<ExpenseRecord> Records, bool HasMore) Read(ExpenseQuery query);

    Task<ExpenseOutcome> RecordAsync(NewExpense expense, IReadOnlyList<LedgerPosting> postings, Guid actorUid, Guid? approverUid, CancellationToken cancellationToken = default);

    ExpenseRecord Find(Guid uid);

    ExpenseTotals Totals(ExpenseQuery query);

    Task<ExpenseVoidOutcome> VoidAsync(VoidExpenseWrite write, CancellationToken cancellationToken = default);
}
