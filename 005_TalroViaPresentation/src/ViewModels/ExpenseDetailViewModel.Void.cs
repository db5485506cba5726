/*
 * Runs the void of the expense the detail page shows. It first checks that the confirmation is
 * open, that no call is running and that an expense is shown, then calls the void service on a
 * pool thread. Each kind of refusal becomes a localised reason kept on the open confirmation. On
 * success it closes the confirmation, clears the chosen reason, raises Voided and opens the same
 * expense again. isBusy, voidRefusal and isVoidOpen are fields shared with the rest of the partial
 * class.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Voiding the shown expense.</summary>
public sealed partial class ExpenseDetailViewModel
{
    /// <summary>
    /// Voids the shown expense for the chosen reason. A refusal stays on the open confirmation with its reason;
    /// a void closes the confirmation, announces itself through <see cref="Voided"/> and re-reads the expense,
    /// which now shows as voided.
    /// </summary>
    private async Task<bool> ConfirmVoidAsync(ReasonChoice reason, CancellationToken cancellationToken)
    {
        // Returns false without calling anything when no confirmation is open, a call is already
        // running or no expense is shown, so a second confirm during a running void stops here.
        if (!isVoidOpen || isBusy || shown?.Expense is not { } expense) return false;

        ILocaliser localiser = services.Localiser;
        // The busy flag is set and the old reason cleared before the await, so the confirmation
        // shows the call as running.
        isBusy = true;
        voidRefusal = string.Empty;
        Refresh();
        GuardedOutcome<ExpenseVoidOutcome> outcome;
        try
        {
            UserActor actor = services.Actors.BeginActionAs();
            // Task.Run starts the service call on a pool thread rather than the UI thread;
            // ConfigureAwait(true) brings the rest of the method back to the calling context.
            outcome = await Task.Run(
                () => services.Void.InvokeAsync(actor, new VoidExpense(expense.Uid, reason.Title), cancellationToken),
                cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            isBusy = false;
            voidRefusal = localiser.Text(ExpensesStringKeys.VoidRefuseFailed);
            Refresh();
            return false;
        }
        isBusy = false;

        // A guard refusal means the void never ran: NotCoordinator gets its own reason and every
        // other verdict reads as not permitted.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            voidRefusal = localiser.Text(outcome.Verdict == GuardVerdict.NotCoordinator
                ? ExpensesStringKeys.VoidRefuseNotHere
                : ExpensesStringKeys.VoidRefuseNotPermitted);
            Refresh();
            return false;
        }

        ExpenseVoidOutcome result = outcome.Result;
        if (result.Verdict != ExpenseVoidVerdict.Voided)
        {
            voidRefusal = localiser.Text(result.Verdict switch
            {
                ExpenseVoidVerdict.AlreadyVoided => ExpensesStringKeys.VoidRefuseAlready,
                ExpenseVoidVerdict.NotFound => ExpensesStringKeys.VoidRefuseGone,
                ExpenseVoidVerdict.UnknownAccount => ExpensesStringKeys.VoidRefuseNoAccount,
                ExpenseVoidVerdict.ReasonRequired => ExpensesStringKeys.VoidRefuseReason,
                ExpenseVoidVerdict.NotCoordinator => ExpensesStringKeys.VoidRefuseNotHere,
                _ => ExpensesStringKeys.VoidRefuseFailed,
            });
            Refresh();
            return false;
        }

        // The confirmation is closed and its reason cleared before Voided is raised, and Voided is
        // raised before the re-read, so listeners hear of the void even if opening the expense
        // again throws.
        isVoidOpen = false;
        voidReasonKey = string.Empty;
        Voided?.Invoke(this, new ExpenseVoided(result.ExpenseNumber, result.Amount, result.AccountName));
        await OpenAsync(expense.Uid, cancellationToken).ConfigureAwait(true);
        return true;
    }
}
