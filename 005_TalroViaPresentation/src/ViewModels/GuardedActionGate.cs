using System;
using System.Threading.Tasks;
using TalroVia.Application.Sales;
using GuardedAction = TalroVia.Application.Sales.GuardedSalesAction;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Performs a guarded action under whichever safeguard its policy entry names, over a <see cref="ConfirmationGate"/> and an approval prompt the ViewModel has binding access to.</summary>
public sealed class GuardedActionGate
{
    private readonly ConfirmationGate confirmations;
    private readonly Func<GuardedAction, Func<Task>, bool> requestApproval;

    public GuardedActionGate(ConfirmationGate confirmations, Func<GuardedAction, Func<Task>, bool> requestApproval)
    {
        ArgumentNullException.ThrowIfNull(confirmations);
        ArgumentNullException.ThrowIfNull(requestApproval);

        this.confirmations = confirmations;
        this.requestApproval = requestApproval;
    }

    /// <summary>
    /// Performs the action, once, under whatever safeguard its policy entry names. An action that names none is reported as having no safeguard available.
    /// </summary>
    /// <param name="action">The action being performed, which names its safeguard.</param>
    /// <param name="subject">What the confirmation card reads back, already resolved into the language it is shown in. Ignored for approval, which is granted over the whole action.</param>
    /// <param name="perform">What performing it does.</param>
    public GuardedActionVerdict Perform(GuardedAction action, string subject, Func<Task> perform)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(perform);

        // Checks run Approval, then Confirmation, so an action flagged for both approval and
        // confirmation gets approval only.
        ActionSafeguard safeguard = GuardedActionPolicy.Requires(action);

        // A supervisor's sign-off is asked of the screen rather than of a typed passcode — the supervisor is already in front of it, and can see what they would be authorising.
        if (safeguard.HasFlag(ActionSafeguard.Approval))
        {
            // A prompt that reports false is given as SafeguardUnavailable, not Declined, since no
            // approval was ever on screen.
            return requestApproval(action, perform) ? GuardedActionVerdict.Performed : GuardedActionVerdict.SafeguardUnavailable;
        }

        // Confirmation is shown as a card, which performs the action once it is confirmed.
        if (safeguard.HasFlag(ActionSafeguard.Confirmation))
        {
            // The card takes the perform delegate and runs it only when confirmed, so the action
            // is not done on this call.
            confirmations.Ask(ConfirmableActionFor(action), subject, perform);
            // Performed is returned once the card is open, as for approval; the action itself
            // runs later through the card.
            return GuardedActionVerdict.Performed;
        }

        // An action whose entry names none of these safeguards is never performed.
        return GuardedActionVerdict.SafeguardUnavailable;
    }

    /// <summary>Whether the action asks why it is being taken, before anything else happens — the flag <see cref="ActionSafeguard.Reason"/>, which is independent of whatever safeguard the grade adds.</summary>
    public static bool RequiresReason(GuardedAction action) => GuardedActionPolicy.Requires(action).HasFlag(ActionSafeguard.Reason);

    /// <summary>Which confirmation card performing this action opens — one card of the shared control per action that needs one.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Raised with the offending value named, for an action that has no confirmation card.</exception>
    public static ConfirmableAction ConfirmableActionFor(GuardedAction action) => action switch
    {
        GuardedAction.ClearEntireSale => ConfirmableAction.ClearSale,
        GuardedAction.CloseRegister => ConfirmableAction.CloseRegister,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, "Every confirmation-safeguarded action needs a card of its own; an unnamed one would put an empty prompt in front of a cashier."),
    };
}
