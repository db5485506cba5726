/*
 * Turns a date-range list request into an ExpenseQuery and returns one page of matching expense
 * rows, a flag saying the page was cut short, and totals for the same query. The request passes
 * straight through to the store, with only the search term adjusted. As with the single-expense
 * view, ExpenseView is the permission asked for and the work runs synchronously inside a completed
 * task.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>One page of recorded expenses for a date range.</summary>
[EditionFeature(Feature.ExpenseTracking)]
public readonly record struct ExpenseListRequest(DateOnly From, DateOnly To, string Term, int Limit);

/// <summary>A page of expenses and their totals.</summary>
[EditionFeature(Feature.ExpenseTracking)]
public sealed record ExpenseListView(IReadOnlyList<ExpenseRecord> Rows, bool Truncated, ExpenseTotals Totals);

/// <summary>Lists the expenses a branch recorded.</summary>
[EditionFeature(Feature.ExpenseTracking)]
public sealed class ViewExpensesOperation
    : GuardedOperation<ExpenseListRequest, ExpenseListView>
{
    private readonly IExpenseStore expenses;

    public ViewExpensesOperation(
        IExpenseStore expenses, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(expenses);

        this.expenses = expenses;
    }

    protected override PermissionKey RequiredPermission => Permissions.ExpenseView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Expense;

    protected override Task<ExpenseListView> ExecuteAsync(
        UserActor actor, ExpenseListRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        cancellationToken.ThrowIfCancellationRequested();

        // From, To and Limit go to the store unchanged, so their ranges are whatever the store
        // accepts.
        var query = new ExpenseQuery(request.From, request.To, request.Limit)
        {
            Term = request.Term ?? string.Empty,
        };

        var (rows, truncated) = expenses.Read(query);
        // Totals is a separate store call with the same query, made after the rows are read.
        return Task.FromResult(new ExpenseListView(rows, truncated, expenses.Totals(query)));
    }
}
