/*
 * Small lookups behind the settings and account dialogs. They turn the scaled purchase-order
 * approval threshold into money, report whether this terminal originates writes, read the linked
 * account's email, check the business-rename permission and pass on the clock-format choice.
 */
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.ViewModels;
using SecurityPermissions = TalroVia.Application.Security.Permissions;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    private Money PurchaseOrderApprovalThreshold(SettingScopeContext scope)
    {
        // The setting holds a whole number of scaled units for the given scope, and it is always
        // priced in the base currency.
        return Money.FromScaledUnits(
            Settings.Effective(SettingsCatalog.PurchaseOrderApprovalThresholdScaledUnits, scope).Value,
            BaseCurrency);
    }

    private bool OwnsWrites()
    {
        return WriteOwnership.Read().ThisTerminalOriginates;
    }

    private async Task<string?> AccountEmailAsync()
    {
        var link = await AccountLink.ReadAsync(CancellationToken.None).ConfigureAwait(true);
        // Gives null when no account is linked.
        return link?.Email;
    }

    private bool MayRenameBusiness()
    {
        // Gives false while nobody is signed in, because the actor lookup then yields null.
        return ActorIfSignedIn()?.Permissions.Has(SecurityPermissions.SettingsBusinessName) ?? false;
    }

    private static bool UsesTwelveHourClock(FormatSettingsViewModel formats)
    {
        return formats.TwelveHourClock;
    }
}
