/*
 * Looks up one expense by its id and, only when the acting user also holds the finance-view
 * permission, the current balance of the account the expense was charged to. The constructor takes
 * the expense and account stores and hands the audit writer, branch and optional register to
 * GuardedOperation. ExecuteAsync does its reads synchronously and wraps the result in a completed
 * task. An unknown id gives a view with both parts null, not an error.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>One recorded expense and the balance of its account.</summary>
[EditionFeature(Feature.ExpenseTracking)]
public sealed record ExpenseDetailView(ExpenseRecord? Expense, Money? AccountBalance);

/// <summary>Reads one expense for review.</summary>
[EditionFeature(Feature.ExpenseTracking)]
public sealed class ViewExpenseOperation
    : GuardedOperation<Guid, ExpenseDetailView>
{
    private readonly IExpenseStore expenses;
    private readonly IFinancialAccountStore accounts;

    public ViewExpenseOperation(
        IExpenseStore expenses, IFinancialAccountStore accounts, IAuditWriter audit,
        Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        // Only the two stores are checked here; the audit writer goes straight to the base
        // constructor.
        ArgumentNullException.ThrowIfNull(expenses);
        ArgumentNullException.ThrowIfNull(accounts);

        this.expenses = expenses;
        this.accounts = accounts;
    }

    protected override PermissionKey RequiredPermission => Permissions.ExpenseView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Expense;

    protected override Task<ExpenseDetailView> ExecuteAsync(
        UserActor actor, Guid expenseUid, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Cancellation is checked once, before any read, because the store calls below take no
        // token.
        cancellationToken.ThrowIfCancellationRequested();

        var expense = expenses.Find(expenseUid);
        if (expense is null)
        {
            // Callers detect a missing expense by Expense being null; no account lookup happens in
            // that case.
            return Task.FromResult(new ExpenseDetailView(null, null));
        }

        // Reading funds is a finance right of its own, so the account balance is withheld from a
        // clerk who can only see expenses.
        var account = actor.Permissions.Has(Permissions.FinanceView) ? accounts.Find(expense.AccountUid) : null;
        // A null balance has two causes: the actor lacks FinanceView, or the account store found
        // no account for the expense's AccountUid.
        var balance = account is null ? (Money?)null : accounts.BalanceOf(account);

        return Task.FromResult(new ExpenseDetailView(expense, balance));
    }
}
