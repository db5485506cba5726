using System;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The plain sentences that greet a cashier who reaches for an action the lockout forbids.</summary>
public static class LockedActionText
{
    /// <summary>The sentence key for one blocked action.</summary>
    /// <remarks>An action with no sentence throws <see cref="ArgumentOutOfRangeException" />.</remarks>
    public static ResourceKey KeyFor(LockedAction action)
    {
        // Each LockedAction needs an arm here; a new action without a sentence throws when reached
        // rather than showing an empty alert.
        var key = action switch
        {
            LockedAction.Returns => AccessStringKeys.LockedReturns,
            LockedAction.Exchanges => AccessStringKeys.LockedExchanges,
            LockedAction.Reprint => AccessStringKeys.LockedReprint,
            LockedAction.Void => AccessStringKeys.LockedVoid,
            LockedAction.SaleHistory => AccessStringKeys.LockedSaleHistory,
            LockedAction.CashMovement => AccessStringKeys.LockedCashMovement,
            LockedAction.OpenDrawer => AccessStringKeys.LockedOpenDrawer,
            LockedAction.AddProduct => AccessStringKeys.LockedAddProduct,
            LockedAction.BackOffice => AccessStringKeys.LockedBackOffice,
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, "No sentence is defined for this blocked action.")
        };

        return key;
    }

    /// <summary>The danger alert shown for one blocked action, in the current language.</summary>
    public static StatusAlert Alert(ILocaliser localiser, LockedAction action)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        // Every blocked action is shown with Danger severity.
        return new StatusAlert(localiser.Text(KeyFor(action)), StatusAlertSeverity.Danger);
    }
}
