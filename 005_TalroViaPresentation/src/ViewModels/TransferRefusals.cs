using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Maps a money-transfer verdict to its localised refusal message.
/// </summary>
internal static class TransferRefusals
{
    /// <summary>
    /// The access check's refusal: not a coordinator, a locked back office, or not permitted.
    /// </summary>
    internal static string For(GuardVerdict verdict, ILocaliser localiser)
    {
        // Any verdict other than the two named ones, including values added later, falls back to
        // the generic not-permitted message, so the cashier always sees some refusal.
        var key = verdict switch
        {
            GuardVerdict.NotCoordinator => MoneyTransferStringKeys.RefusedNotCoordinator,
            GuardVerdict.LicenceLocked => AccessStringKeys.LockedBackOffice,
            _ => MoneyTransferStringKeys.RefusedNotPermitted
        };

        // The key is resolved here rather than stored, so the text follows the current language.
        return localiser.Text(key);
    }

    /// <summary>
    /// The service's verdict into a message, or <see langword="null"/> when it moved the
    /// money and there is nothing to refuse.
    /// </summary>
    internal static string? For(TransferVerdict verdict, ILocaliser localiser) =>
        MoneyTransferStringKeys.RefusalFor(verdict) is { } key
            ? localiser.Text(key)
            : null;
}
