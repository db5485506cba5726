using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Reading the typed figures, the refusal under the panel, the busy state while a move is recorded, and
/// what the recorded move's outcome does to the page.
/// </summary>
public sealed partial class NewTransferViewModel
{
    /// <summary>Reads the typed amount in the business's number format and currency.</summary>
    private bool TryReadAmount(out Money amount) =>
        NumericInput.TryParseAmount(amountText, services.Formatter.Profile, services.Currency, out amount);

    /// <summary>Reads the typed fee; an empty fee is no fee, and counts as read.</summary>
    private bool TryReadFee(out Money fee)
    {
        if (string.IsNullOrWhiteSpace(feeText))
        {
            fee = Money.Zero(services.Currency);
            return true;
        }
        return NumericInput.TryParseAmount(feeText, services.Formatter.Profile, services.Currency, out fee);
    }

    /// <summary>Shows a refusal, under the amount field or on the panel, and repaints.</summary>
    private void SetRefusal(ResourceKey key, bool atAmount, IReadOnlyDictionary<string, string>? values = null)
    {
        refusal = values is null ? services.Localiser.Text(key) : services.Localiser.Text(key, values);
        refusalAtAmount = atAmount;
        Refresh();
    }

    /// <summary>Marks the page busy while a move is recorded; the Process button says what is running.</summary>
    private void BusyWith(ResourceKey what)
    {
        busy = true;
        refusal = string.Empty;
        refusalAtAmount = false;
        SubmitLabel = services.Localiser.Text(what);
        Notify(nameof(SubmitLabel));
        Notify(nameof(CanSubmit));
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
    }

    /// <summary>Ends the busy state; the labels are read again.</summary>
    private void BusyFinished()
    {
        busy = false;
        Refresh();
    }

    /// <summary>
    /// Settles a recorded move: a refusal by the guard or the books stays on the open panel with its reason;
    /// a recorded move is announced through <see cref="Moved"/> and the panel closes.
    /// </summary>
    private bool CommitCompleted(GuardedOutcome<TransferOutcome> guarded, AccountChoice source, AccountChoice destination,
        Money amount, Money fee, Money balance)
    {
        if (guarded.Verdict != GuardVerdict.Executed)
        {
            SetRefusal(guarded.Verdict switch
            {
                GuardVerdict.LicenceLocked => AccessStringKeys.LockedBackOffice,
                GuardVerdict.NotCoordinator => MoneyTransferStringKeys.RefusedNotCoordinator,
                _ => MoneyTransferStringKeys.RefusedNotPermitted,
            }, atAmount: false);
            return false;
        }

        TransferOutcome outcome = guarded.Result;
        if (outcome.Verdict != TransferVerdict.Applied)
        {
            if (outcome.Verdict == TransferVerdict.InsufficientBalance)
            {
                // The books' own balance at the refusal is named when it came back.
                SetRefusal(MoneyTransferStringKeys.RefusalInsufficient, atAmount: true, new Dictionary<string, string>
                {
                    ["account"] = source.Name,
                    ["balance"] = services.Formatter.Amount(outcome.Available ?? balance),
                });
                return false;
            }
            SetRefusal(MoneyTransferStringKeys.RefusalFor(outcome.Verdict) ?? MoneyTransferStringKeys.RefusedFailed,
                atAmount: outcome.Verdict is TransferVerdict.AmountRequired);
            return false;
        }

        var moved = new MovedMoney(outcome.DocumentNumber, amount, source.Name, destination.Name);
        Close();
        Moved?.Invoke(this, moved);
        return true;
    }
}
