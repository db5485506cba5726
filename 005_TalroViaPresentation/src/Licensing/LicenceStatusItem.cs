using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// What a status item has to say about the computer's licence, taken from the licence standing.
/// </summary>
[EditionFeature(Feature.LicenceSettings)]
public static class LicenceStatusItem
{
    /// <summary>
    /// What the item says for the computer's current standing. Where the standing carries a
    /// date the item counts to it; where it does not, the count is against
    /// <paramref name="now"/>. Localised through the shell's own trial words rather than
    /// restated here.
    /// </summary>
    public static string Text(ILocaliser localiser, IValueFormatter formatter, LicenceStanding standing, DateTimeOffset now)
    {
        // Only standing is checked for null here; localiser and formatter are passed on as they
        // are.
        ArgumentNullException.ThrowIfNull(standing);

        (TrialStanding state, DateTimeOffset at) = standing.Kind switch
        {
            LicenceStandingKind.TrialRunning => (TrialStanding.Running, standing.TrialEnds ?? now),

            LicenceStandingKind.TrialEnded => standing.LocksOutFrom is { } locksOutFrom
                ? (TrialStanding.EndedLocksSoon, locksOutFrom)
                : (TrialStanding.Ended, now),

            LicenceStandingKind.Inactive => standing.LocksOutFrom is { } expiredLocksOutFrom
                ? (TrialStanding.EndedLocksSoon, expiredLocksOutFrom)
                : (TrialStanding.LicenceInactive, now),

            LicenceStandingKind.TrialLockedOut => (TrialStanding.LocksAfterSale, now),

            LicenceStandingKind.UpdateRequired => (TrialStanding.UpdateRequired, now),

            LicenceStandingKind.ConfirmComputer when standing.ConfirmBy is { } confirmBy && now < confirmBy =>
                (TrialStanding.ConfirmComputer, confirmBy),

            _ => (TrialStanding.LicenceInactive, now),
        };

        // Kinds with no date of their own count against now, so the target and now are the same
        // moment there. A confirmation whose deadline has already passed reads as inactive, as
        // Inactive without a lockout date does.
        return AccessFlowText.TrialItem(localiser, formatter, state, now, at);
    }
}
