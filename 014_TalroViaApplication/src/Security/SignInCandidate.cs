namespace TalroVia.Application.Security;

/// <summary>
/// One person as the sign-in screen describes them: the buttons the switch-user screen draws and the
/// text it writes. Whether each method exists is preloaded; the hashes are not, so the screen knows
/// what a candidate offers without ever handling one.
/// </summary>
/// <param name="Uid">Who they are.</param>
/// <param name="Username">The name typed with the password, and the thing shown under it.</param>
/// <param name="DisplayName">What the sign-in screen calls them.</param>
/// <param name="RoleNames">Their roles, sorted.</param>
/// <param name="IsAdministrator">Whether the account is an administrator.</param>
/// <param name="PinAsDefault">Whether the sign-in screen opens with the PIN pad; only meaningful for a user who holds one.</param>
/// <param name="HasPin">Whether there is a PIN hash behind `PinAsDefault`.</param>
/// <param name="HasPassword">Whether there is a password hash, so a password sign-in can be offered.</param>
/// <param name="LastLoginAtEffectiveUtc">The last sign-in; null for somebody who has never signed in.</param>
public sealed record SignInCandidate(
    Guid Uid,
    string Username,
    string DisplayName,
    IReadOnlyList<string> RoleNames,
    bool IsAdministrator,
    bool PinAsDefault,
    bool HasPin,
    bool HasPassword,
    DateTimeOffset? LastLoginAtEffectiveUtc)
{
    /// <summary>What the stored preference says, given they have a PIN to say it about.</summary>
    public bool OffersPin => PinAsDefault && HasPin;
}
