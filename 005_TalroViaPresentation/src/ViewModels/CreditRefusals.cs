/*
 * Turns a guard verdict into the localised sentence shown when a credit action is refused.
 */
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.CustomerAccounts)]
internal static class CreditRefusals
{
    /// <summary>
    /// Approval-required wording depends on the coordinator's standing, while any verdict other
    /// than the two named ones falls back to the generic not-permitted text.
    /// </summary>
    internal static string For(
        GuardVerdict verdict, ILocaliser localiser, CoordinatorStanding standing) =>
        verdict switch
        {
            GuardVerdict.ApprovalRequired => CoordinatorSentence.For(standing, localiser),
            GuardVerdict.LicenceLocked => localiser.Text(AccessStringKeys.LockedBackOffice),
            _ => localiser.Text(CreditPageStringKeys.NotPermitted),
        };
}
