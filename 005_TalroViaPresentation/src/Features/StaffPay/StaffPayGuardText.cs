namespace TalroVia.Presentation.Features.StaffPay;

using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

/// <summary>
/// What a guarded staff-pay command came to, in the words of the screen that sent it: the
/// screen's own sentences for a refused permission, a locked licence or any other guard, and the
/// verdict's sentence once it ran; <c>null</c> when it went through.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public static class StaffPayGuardText
{
    public static string? Refusal(
        GuardVerdict verdict,
        StaffPayOutcome result,
        ILocaliser localiser,
        ResourceKey notPermitted,
        ResourceKey locked,
        ResourceKey failed)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        return verdict switch
        {
            GuardVerdict.Executed => StaffPayVerdictText.KeyOf(result.Verdict) is { } key ? localiser.Text(key) : null,
            GuardVerdict.PermissionDenied => localiser.Text(notPermitted),
            GuardVerdict.LicenceLocked => localiser.Text(locked),
            _ => localiser.Text(failed),
        };
    }
}
