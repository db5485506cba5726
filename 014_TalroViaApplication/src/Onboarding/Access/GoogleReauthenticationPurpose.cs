namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Each purpose ends in a one-time emailed step; the purpose is passed to the reauthentication
/// call.
/// </summary>
public enum GoogleReauthenticationPurpose
{
    /// <summary>Recover Administrator access through a one-time emailed grant.</summary>
    AdministratorRecovery = 1,

    /// <summary>Approve adding a replacement computer by emailed 6-digit code.</summary>
    ConfirmComputer = 2,
}
